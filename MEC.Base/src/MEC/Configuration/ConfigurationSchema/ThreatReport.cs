using System.Collections;
using System.Data;

namespace MEC.Configuration.ConfigurationSchema
{
    /// <summary>
    /// The threats the scanning engines found in one message (the item's PROPID_ItemThreatReport XML):
    /// one threat row per finding, with the plug-in that found it and the rule it infringed.
    /// </summary>
    public class ThreatReport : DataSet
    {
        /// <summary>
        /// The DataSet holds exactly one table, registered under the name "threat" that the threat
        /// property looks up.
        /// </summary>
        public ThreatReport()
        {
            DataSetName = "ThreatReport";
            Tables.Add(new threatDataTable());
        }

        public threatDataTable threat
        {
            get { return (threatDataTable)Tables["threat"]; }
        }

        public class threatDataTable : DataTable, IEnumerable
        {
            public threatDataTable() : base("threat")
            {
                Columns.Add("threatpluginid", typeof(int));
                Columns.Add("threatinfringedruleid", typeof(int));
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            /// <summary>
            /// These two overrides make every row this table creates or loads a threatRow, so
            /// casting its rows to threatRow holds.
            /// </summary>
            protected override System.Type GetRowType()
            {
                return typeof(threatRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new threatRow(builder);
            }
        }

        public class threatRow : DataRow
        {
            internal threatRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int threatpluginid
            {
                // Unboxing throws InvalidCastException when the column holds DBNull; both getters
                // expect a value in every row.
                get { return (int)this["threatpluginid"]; }
            }

            public int threatinfringedruleid
            {
                get { return (int)this["threatinfringedruleid"]; }
            }
        }
    }
}
