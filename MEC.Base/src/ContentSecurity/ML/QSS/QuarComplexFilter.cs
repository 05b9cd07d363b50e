using System;
using System.IO;
using System.Xml.Serialization;

namespace ContentSecurity.ML.QSS
{
    /// <summary>
    /// A filter of quarantined items: conditions joined by one operator (none: every item).
    /// </summary>
    [Serializable]
    public class QuarComplexFilter
    {
        public QuarComplexFilter()
        {
        }

        public QuarComplexFilter(EXPRESSIONOPERATORS op)
        {
            Operator = op;
        }

        public EXPRESSIONOPERATORS Operator { get; set; }

        /// <summary>Writes the filter into the filter definition, as XML.</summary>
        public void SaveToFilterDef(IQuarFilterDef filterDef)
        {
            if (filterDef == null)
                return;
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(QuarComplexFilter)).Serialize(writer, this);
                filterDef.FilterDefString = writer.ToString();
            }
        }
    }
}
