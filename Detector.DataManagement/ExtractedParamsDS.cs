/*
 * Stores detected parameters in a single table keyed on SectionName plus ParamName. The
 * constructor adds ParamsTableDataTable to the set, and the table declares its columns and
 * composite primary key. Its GetRowType and NewRowFromBuilder overrides make every new row a
 * ParamsTableRow. FindBySectionNameParamName relies on that key, and ExtractedParamsTableWrap
 * builds its insert-or-update on this lookup.
 */
using System;
using System.Data;

namespace Detector.DataManagement
{
    /// <summary>
    /// Typed DataSet of a detection: table ParamsTable of SectionName, ParamName and Value, keyed on
    /// SectionName and ParamName.
    /// </summary>
    public class ExtractedParamsDS : DataSet
    {
        public ExtractedParamsDS()
        {
            DataSetName = "ExtractedParamsDS";
            ParamsTable = new ParamsTableDataTable();
            Tables.Add(ParamsTable);
        }

        public ParamsTableDataTable ParamsTable { get; private set; }

        public class ParamsTableDataTable : DataTable
        {
            public ParamsTableDataTable() : base("ParamsTable")
            {
                DataColumn section = Columns.Add("SectionName", typeof(string));
                DataColumn param = Columns.Add("ParamName", typeof(string));
                Columns.Add("Value", typeof(string));
                // The composite key lets Rows.Find work, makes Rows.Add throw ConstraintException
                // for a second row with the same section and parameter, and stops both key columns
                // from holding null.
                PrimaryKey = new[] { section, param };
            }

            public ParamsTableRow FindBySectionNameParamName(string SectionName, string ParamName)
            {
                // Key values go in key order, section first; the method returns null when no row
                // matches.
                return (ParamsTableRow)Rows.Find(new object[] { SectionName, ParamName });
            }

            public ParamsTableRow AddParamsTableRow(string SectionName, string ParamName, string Value)
            {
                ParamsTableRow row = (ParamsTableRow)NewRow();
                row.ItemArray = new object[] { SectionName, ParamName, Value };
                Rows.Add(row);
                return row;
            }

            protected override Type GetRowType()
            {
                return typeof(ParamsTableRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ParamsTableRow(builder);
            }
        }

        public class ParamsTableRow : DataRow
        {
            internal ParamsTableRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The key columns have no setters, so they are set only when the row is added.
            /// </summary>
            public string SectionName
            {
                get { return (string)this["SectionName"]; }
            }

            public string ParamName
            {
                get { return (string)this["ParamName"]; }
            }

            public string Value
            {
                // Value is outside the key and may hold DBNull; the getter turns that into null.
                get { return IsNull("Value") ? null : (string)this["Value"]; }
                set { this["Value"] = value; }
            }
        }
    }
}
