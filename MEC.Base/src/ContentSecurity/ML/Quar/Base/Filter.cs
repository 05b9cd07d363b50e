using System;

namespace ContentSecurity.ML.Quar.Base
{
    /// <summary>One search condition of the quarantine pages (kept in Session).</summary>
    [Serializable]
    public class Filter
    {
        public Filter(string fieldName, string value, string value2)
        {
            FieldName = fieldName;
            Value = value;
            Value2 = value2;
        }

        public string FieldName { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }
    }
}
