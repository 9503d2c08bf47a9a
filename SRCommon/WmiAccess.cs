using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace SRCommon
{
    /// <summary>
    /// WMI access to a machine: the CIMV2 namespace for the queries and the default namespace that
    /// holds the registry provider.
    /// </summary>
    public class WmiAccess
    {
        readonly ManagementScope scope;
        readonly ManagementScope regScope;

        public WmiAccess(ConnectionInfo info)
        {
            string machine = string.IsNullOrEmpty(info.MachineName) ? "." : info.MachineName;
            ConnectionOptions options = null;
            // WMI takes credentials only for a remote machine.
            if (machine != "." && !string.IsNullOrEmpty(info.UserName))
                options = new ConnectionOptions { Username = info.UserName, Password = info.Password };
            scope = Connect(@"\\" + machine + @"\root\cimv2", options);
            regScope = Connect(@"\\" + machine + @"\root\default", options);
        }

        static ManagementScope Connect(string path, ConnectionOptions options)
        {
            ManagementScope managementScope = new ManagementScope(path, options);
            try
            {
                managementScope.Connect();
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot connect to " + path, ex);
            }
            return managementScope;
        }

        public bool IsManagementConnected
        {
            get { return scope.IsConnected; }
        }

        public bool IsRegScopeConnected
        {
            get { return regScope.IsConnected; }
        }

        /// <summary>
        /// Runs a WQL query: one column per property, one row per instance, with the raw values;
        /// array values are joined with ';'. Null when the query fails.
        /// </summary>
        public DataTable PerformQuery(string wql)
        {
            try
            {
                Logger.Debug("WMI query: " + wql);
                DataTable table = new DataTable(Regex.Match(wql, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
                var rows = new List<Dictionary<string, object>>();
                var names = new List<string>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
                {
                    foreach (ManagementBaseObject instance in searcher.Get())
                    {
                        var row = new Dictionary<string, object>();
                        foreach (PropertyData property in instance.Properties)
                        {
                            object value = property.Value;
                            row[property.Name] = value is Array ? string.Join(";", ((Array)value).Cast<object>()) : value;
                            if (!names.Contains(property.Name))
                                names.Add(property.Name);
                        }
                        rows.Add(row);
                    }
                }
                foreach (string name in names)
                {
                    Type[] types = rows.Select(r => r.ContainsKey(name) ? r[name] : null).Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
                    table.Columns.Add(name, types.Length == 1 ? types[0] : types.Length == 0 ? typeof(string) : typeof(object));
                }
                foreach (var values in rows)
                {
                    DataRow row = table.NewRow();
                    foreach (var pair in values)
                        row[pair.Key] = pair.Value ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                return table;
            }
            catch (Exception ex)
            {
                Logger.Error("WMI query failed: " + wql, ex);
                return null;
            }
        }

        /// <summary>The requested properties of the first instance of a class, as DictionaryEntry (name, value).</summary>
        public ArrayList GetInfoFromSingleInstance(string className, ArrayList properties)
        {
            ArrayList result = new ArrayList();
            string wql = string.Format("SELECT {0} FROM {1}", string.Join(", ", properties.Cast<string>()), className);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                foreach (ManagementBaseObject instance in searcher.Get())
                {
                    foreach (string property in properties)
                        result.Add(new DictionaryEntry(property, instance[property]));
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Joins the partitions (Win32_DiskPartition rows) with their logical disks through
        /// Win32_LogicalDiskToPartition: DiskIndex, DriveLetter, PrimaryPartition and BootPartition
        /// for each partition; a partition without a logical disk has an empty DriveLetter.
        /// </summary>
        public DataTable GetDisksConnections(DataTable partitions)
        {
            DataTable result = new DataTable("DisksConnections");
            result.Columns.Add("DiskIndex", typeof(string));
            result.Columns.Add("DriveLetter", typeof(string));
            result.Columns.Add("PrimaryPartition", typeof(string));
            result.Columns.Add("BootPartition", typeof(string));
            var letters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DataTable links = PerformQuery("SELECT * FROM Win32_LogicalDiskToPartition");
            if (links != null && links.Columns.Contains("Antecedent") && links.Columns.Contains("Dependent"))
            {
                foreach (DataRow link in links.Rows)
                    letters[KeyOf(link["Antecedent"].ToString(), "DeviceID")] = KeyOf(link["Dependent"].ToString(), "DeviceID");
            }
            foreach (DataRow partition in partitions.Rows)
            {
                string letter;
                letters.TryGetValue(partition["DeviceID"].ToString(), out letter);
                result.Rows.Add(partition["DiskIndex"].ToString(), letter ?? string.Empty, Column(partition, "PrimaryPartition"), Column(partition, "BootPartition"));
            }
            return result;
        }

        static string Column(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) ? row[name].ToString() : string.Empty;
        }

        /// <summary>
        /// The access control entries of a folder, the Win32_LogicalFileAccess instances that refer to its
        /// Win32_LogicalFileSecuritySetting (Trustee, AccessMask), with the trustee's account name from the
        /// Win32_SID object that the Trustee path names: columns Trustee and Value. Null when they cannot be read.
        /// </summary>
        public DataTable GetDACLTable(string folder)
        {
            DataTable entries = PerformQuery("REFERENCES OF {Win32_LogicalFileSecuritySetting.Path=\"" + folder.Replace("\\", "\\\\") + "\"} WHERE ResultClass = Win32_LogicalFileAccess");
            if (entries == null)
                return null;
            DataTable result = new DataTable("DACL");
            result.Columns.Add("Trustee", typeof(string));
            result.Columns.Add("Value", typeof(string));
            foreach (DataRow entry in entries.Rows)
            {
                string trustee = entry["Trustee"].ToString();
                ManagementObject account = new ManagementObject(scope, new ManagementPath(trustee), null);
                account.Get();
                result.Rows.Add(account["AccountName"] ?? KeyOf(trustee, "SID"), entry["AccessMask"].ToString());
            }
            return result;
        }

        /// <summary>The key value of a WMI object path, e.g. Path in Class.Path="C:\\" gives C:\.</summary>
        static string KeyOf(string objectPath, string key)
        {
            Match m = Regex.Match(objectPath, key + "=\"((?:[^\"\\\\]|\\\\.)*)\"");
            return Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1");
        }
    }
}
