/*
 * Caches the DataTable results of WMI "select *" queries, so repeated requests for the same class,
 * optionally filtered by a where clause, query WMI only once per cache instance. Requests arrive
 * through two indexers: by class name alone, or by a WMITableKey carrying both class and where
 * clause. On a miss the query text is built from the key and run through WmiAccess.PerformQuery. A
 * non-null result is stored under that key in a Hashtable, which relies on WMITableKey's Equals
 * and GetHashCode.
 */
using System;
using System.Text;
using System.Management;
using System.Collections;
using System.Data;
using System.Globalization;
using SRCommon;

namespace DetectorLibrary
{
    public class WMITableCache
    {

        Hashtable tablesList = new Hashtable();
        WmiAccess wmiAccess;
        public WMITableCache(WmiAccess wmiAccess)
        {
            this.wmiAccess = wmiAccess;
        }

        private DataTable GetTable(string tableName)
        {
            WMITableKey key = new WMITableKey(tableName);
            // Lookup uses WMITableKey equality, which is case-sensitive, so class names differing
            // only in case are cached as separate entries.
            if (tablesList.ContainsKey(key))
            {
                return ((DataTable)tablesList[key]);
            }
            else
            {
                return CreateTable(key);
            }
        }


        private DataTable CreateTable(WMITableKey key)
        {
            StringBuilder sb = new StringBuilder();
            // For example, class Win32_Service with clause State='Running' yields "select * from
            // Win32_Service where State='Running'".
            sb.Append("select * from ");
            sb.Append(key.ClassName);
            if (key.WhereClause.Length != 0)
                sb.Append(" where " + key.WhereClause);
            DataTable ret = wmiAccess.PerformQuery(sb.ToString());
            // A null result is not cached, so the next request for the same key queries WMI again.
            if (ret != null)
                tablesList.Add(key, ret);
            else
                Logger.Debug("WMI creation table returned empty table");
            return ret;
        }

        private DataTable GetTable(WMITableKey key)
        {
            // Keys without a where clause go through the exact-match path by class name.
            if (key.WhereClause.Length == 0)
                return GetTable(key.ClassName);
            DataTable retTable = null;
            Logger.Debug(string.Format("Search table \"{0}\" in cach", key.ClassName));
            // A cached entry is reused only when its class name matches ignoring case and its
            // where clause matches exactly; a clause differing only in case misses, is queried,
            // and is stored as a separate entry.
            foreach (WMITableKey arrKey in tablesList.Keys)
            {
                if (arrKey.isContained(key))
                {
                    if (arrKey.WhereClause == key.WhereClause)
                    {
                        return ((DataTable)tablesList[arrKey]);
                    }
                }
            }
            if (retTable != null)
            {
                Logger.Debug(string.Format("\"{0}\" table was found in cache", key.ClassName));
                return retTable;
            }

            Logger.Debug(string.Format(" Create new table \"{0}\"", key.ClassName));
            return CreateTable(key);
        }

        public DataTable this[string tableName]
        {
            get
            {
                return GetTable(tableName);
            }
        }

        public DataTable this[WMITableKey key]
        {
            get
            {
                return GetTable(key);
            }
        }
    }


    public class WMITableKey
    {
        private string className;
        public string ClassName
        {
            get
            {
                return className;
            }
            set
            {
                className = value;
            }
        }

        string whereClause = string.Empty;
        public string WhereClause
        {
            get
            {
                return whereClause;
            }
            set
            {
                whereClause = value;
            }
        }
        #region Constructors
        public WMITableKey()
        {
        }

        public WMITableKey(string className)
        {
            this.className = className;
        }

        public WMITableKey(string className, string whereClause)
            : this(className)
        {
            this.whereClause = whereClause;
        }
        #endregion

        /// <summary>
        /// True when the class names match ignoring case and either the where clauses match
        /// ignoring case or this key has no where clause, so this key's unfiltered result set
        /// covers the other's.
        /// </summary>
        public bool isContained(WMITableKey key)
        {
            return (key.ClassName.ToLower(CultureInfo.InvariantCulture) == className.ToLower(CultureInfo.InvariantCulture) &&
                    (whereClause.ToLower(CultureInfo.InvariantCulture) == key.whereClause.ToLower(CultureInfo.InvariantCulture)
                    || whereClause == string.Empty));
        }

        /// <summary>
        /// Equality is case-sensitive on both parts and must agree with GetHashCode for Hashtable
        /// lookups; any object that is not a WMITableKey compares by reference and so is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is WMITableKey)
            {
                WMITableKey key = (WMITableKey)obj;
                return (key.className == this.className && key.whereClause == this.whereClause);
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Sums the two string hashes, so equal keys always give equal sums, as Equals
            // requires.
            return className.GetHashCode() + whereClause.GetHashCode();
        }
    }
}
