using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ContentSecurity.ML.QSS
{
    /// <summary>
    /// A filter of quarantined items: conditions joined by one operator (none: every item).
    /// </summary>
    [Serializable]
    public class QuarComplexFilter : QuarFilterBase
    {
        public QuarComplexFilter()
        {
        }

        public QuarComplexFilter(EXPRESSIONOPERATORS op)
        {
            Operator = op;
        }

        public EXPRESSIONOPERATORS Operator { get; set; }

        /// <summary>The conditions, simple or complex.</summary>
        public List<QuarFilterBase> Conditions { get; set; } = new List<QuarFilterBase>();

        public void addCondition(QuarFilterBase condition)
        {
            Conditions.Add(condition);
        }

        public IEnumerator getConditions()
        {
            return Conditions.GetEnumerator();
        }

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

    /// <summary>A condition of a quarantine filter.</summary>
    [Serializable]
    [XmlInclude(typeof(QuarSimpleFilter))]
    [XmlInclude(typeof(QuarComplexFilter))]
    public abstract class QuarFilterBase
    {
        /// <summary>The item filter a definition holds (as SaveToFilterDef wrote it); null if it has none.</summary>
        public static QuarFilterBase LoadFromFilterDef(IQuarFilterDef filterDef)
        {
            if (filterDef == null || string.IsNullOrEmpty(filterDef.FilterDefString))
                return null;
            using (var reader = new StringReader(filterDef.FilterDefString))
                return (QuarFilterBase)new XmlSerializer(typeof(QuarComplexFilter)).Deserialize(reader);
        }
    }

    /// <summary>
    /// One condition: an item property (an <see cref="ItemSchema"/> name) compared with a value.
    /// </summary>
    [Serializable]
    public class QuarSimpleFilter : QuarFilterBase
    {
        public QuarSimpleFilter()
        {
        }

        public QuarSimpleFilter(string prop, FILTEROPERATORS op, string value)
        {
            FilterProp = prop;
            FilterOperator = op;
            FilterPropValue = value;
        }

        public string FilterProp { get; set; }
        public FILTEROPERATORS FilterOperator { get; set; }
        public string FilterPropValue { get; set; }
    }
}
