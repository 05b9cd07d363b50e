using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ContentSecurity.ML.Quar.Base
{
    /// <summary>
    /// The spam quarantine's search: a date range (fixed, or the last CustomDateRange days),
    /// recipients, sender and subject ('*' matches any text), quarantine server and spam filter
    /// (its index; "0" or empty: any). Empty criteria match every item.
    /// </summary>
    [Serializable]
    public class FilterDefinitionXML
    {
        public bool UseCustomDateRange { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int CustomDateRange { get; set; }
        public List<string> Recipients { get; set; } = new List<string>();
        public string Sender { get; set; }
        public string Subject { get; set; }
        public string ServerName { get; set; }
        public string Plugin { get; set; }

        public static string Serialize(FilterDefinitionXML filter)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(FilterDefinitionXML)).Serialize(writer, filter);
                return writer.ToString();
            }
        }

        public static FilterDefinitionXML Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
                return (FilterDefinitionXML)new XmlSerializer(typeof(FilterDefinitionXML)).Deserialize(reader);
        }
    }
}
