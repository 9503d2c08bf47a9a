/*
 * Holds saved service settings as a typed DataSet. ServiceStatDataTable declares five columns and,
 * through its GetRowType and NewRowFromBuilder overrides, makes every row it creates a
 * ServiceStatRow. The row properties read and write those columns by name. The column spelled
 * DispalyName appears under that spelling in the table, the row property and the add method, and
 * all three must keep matching.
 */
using System;
using System.Collections;
using System.Data;

namespace UnlockProcess64
{
    /// <summary>
    /// Typed DataSet of the service status file: one ServiceStat row per service with its startup
    /// type, delayed start flag and whether this tool changed it.
    /// </summary>
    public class ServiceStatus : DataSet
    {
        public class ServiceStatDataTable : DataTable, IEnumerable
        {
            public ServiceStatDataTable() : base("ServiceStat")
            {
                // This column order fixes the order of the values in ItemArray in
                // AddServiceStatRow.
                Columns.Add("Name", typeof(string));
                Columns.Add("DispalyName", typeof(string));
                Columns.Add("StartupType", typeof(string));
                Columns.Add("DelayStart", typeof(bool));
                Columns.Add("Changed", typeof(bool));
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public ServiceStatRow AddServiceStatRow(string Name, string DispalyName, string StartupType, bool DelayStart, bool Changed)
            {
                // The cast holds only because NewRowFromBuilder returns a ServiceStatRow.
                // ItemArray takes the values in column order, and Rows.Add then attaches the row
                // to the table.
                ServiceStatRow row = (ServiceStatRow)NewRow();
                row.ItemArray = new object[] { Name, DispalyName, StartupType, DelayStart, Changed };
                Rows.Add(row);
                return row;
            }

            /// <summary>
            /// Yields each row as a plain object; callers cast each one to ServiceStatRow to use
            /// its properties.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            protected override Type GetRowType()
            {
                return typeof(ServiceStatRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ServiceStatRow(builder);
            }
        }

        public class ServiceStatRow : DataRow
        {
            internal ServiceStatRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The cast in the getter throws InvalidCastException when the cell is DBNull, so test
            /// IsNameNull before reading.
            /// </summary>
            public string Name
            {
                get { return (string)this["Name"]; }
                set { this["Name"] = value; }
            }

            public string DispalyName
            {
                get { return (string)this["DispalyName"]; }
                set { this["DispalyName"] = value; }
            }

            public string StartupType
            {
                get { return (string)this["StartupType"]; }
                set { this["StartupType"] = value; }
            }

            /// <summary>
            /// DelayStart and Changed have no null check: a DBNull cell makes the bool cast throw.
            /// </summary>
            public bool DelayStart
            {
                get { return (bool)this["DelayStart"]; }
                set { this["DelayStart"] = value; }
            }

            public bool Changed
            {
                get { return (bool)this["Changed"]; }
                set { this["Changed"] = value; }
            }

            /// <summary>
            /// True when the Name cell holds DBNull, as for a row created without a name.
            /// </summary>
            public bool IsNameNull()
            {
                return IsNull("Name");
            }

            public bool IsDispalyNameNull()
            {
                return IsNull("DispalyName");
            }
        }
    }
}
