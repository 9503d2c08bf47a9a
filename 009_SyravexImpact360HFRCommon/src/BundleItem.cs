/*
 * Describes one bundle, filled either from a package manifest by BundleUtils or from a registry
 * bundle key. Identity rests on Name, DisplayName, BundleType, Version and TopOf, which Equals and
 * GetHashCode both use, so items differing only in status, GUID, dates or build data count as the
 * same bundle. GetPreviousItem follows the registry path in PreviousBundle to build the older
 * entry, which lets callers such as BundleUtils.FindBundleItemReg walk the chain of earlier
 * entries one link at a time.
 */
using System;
using Microsoft.Win32;

namespace Syravex.Impact360.HFR_Common
{
    public class BundleItem
    {
        private string _name = "";
        private int _topof;
        private string _bundleType = "";
        private int _version;
        private string _productVersion = "";        
        private string _status="";
        private string _displayName = "";
        private string _shortName = "";
        private int _buildNumber = 0;
        /// <summary>
        /// Full registry key path of the bundle this one replaced; an empty value marks the end of
        /// the chain that GetPreviousItem and FindBundleItemReg follow.
        /// </summary>
        private string _previousBundle = "";
        private string _installedComponents = "";
        private DateTime _installedDate;
        /// <summary>
        /// Unlike the string fields above, this starts as null; GetBundleUninstallEntryReg treats
        /// null and empty alike and returns no key for either.
        /// </summary>
        private string _guid;        

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string BundleType
        {
            get { return _bundleType; }
            set { _bundleType = value; }
        }

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public int BuildNumber
        {
            get { return _buildNumber; }
            set { _buildNumber = value; }
        }


        public int TopOf
        {
            get { return _topof; }
            set { _topof = value; }
        }

        public DateTime InstalledDate
        {
            get { return _installedDate; }
            set { _installedDate = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }


        public string ShortName
        {
            get { return _shortName; }
            set { _shortName = value; }
        }


        public string ProductVersion
        {
            get { return _productVersion; }
            set { _productVersion = value; }
        }


        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string PreviousBundle
        {
            get { return _previousBundle ; }
            set { _previousBundle = value; }
        }

        public string InstalledComponents
        {
            get { return _installedComponents ; }
            set { _installedComponents = value; }
        }


        /// <summary>
        /// Two items are equal when their runtime types match exactly and Name, DisplayName,
        /// BundleType, Version and TopOf agree; the string comparisons are ordinal and
        /// case-sensitive, and Status, Guid, dates, ShortName and build data are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            BundleItem otherBundle = (BundleItem)obj;

            if (!object.Equals(Name, otherBundle.Name))
            {
                return false;
            }

            if (!object.Equals(DisplayName, otherBundle.DisplayName))
            {
                return false;
            }

            if (!object.Equals(BundleType, otherBundle.BundleType))
            {
                return false;
            }

            if (!Version.Equals(otherBundle.Version))
            {
                return false;
            }

            if (!TopOf.Equals(otherBundle.TopOf))
            {
                return false;
            }


            return true;

        }

        /// <summary>
        /// Hashes the same five fields that Equals compares, joined with '|', so equal items always
        /// hash alike; for example, Name A, DisplayName B, type SP, Version 3 and TopOf 0 hash the
        /// string A|B|SP|3|0.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}", Name, DisplayName, BundleType, Version, TopOf).GetHashCode();
        }

        public override String ToString()
        {
            return string.Format("Name = {0}, Version = {1}, TopOf = {2}, Type = {3}, DisplayName = {4}, ShortName = {5}", Name, Version, TopOf, BundleType, DisplayName, ShortName);
        }
        public String ToVersionString()
        {
            return string.Format("Version = {0}, TopOf = {1}", Version, TopOf);
        }

        /// <summary>
        /// Rebuilds the prior bundle from the key path in PreviousBundle, which Registry.GetValue
        /// needs as a full path starting with a root name such as HKEY_LOCAL_MACHINE; returns null
        /// when PreviousBundle is empty.
        /// </summary>
        public BundleItem GetPreviousItem()
        {
            if (string.IsNullOrEmpty(PreviousBundle))
            {
                return null;
            }
            BundleItem previousItem = new BundleItem();

            previousItem.Name = Microsoft.Win32.Registry.GetValue(PreviousBundle,"Name","").ToString();
            previousItem.DisplayName = Microsoft.Win32.Registry.GetValue(PreviousBundle, "DisplayName", "").ToString();
            // The empty-string default is not an int, so TopOf and Version must exist as DWORD
            // values or the cast throws.
            previousItem.TopOf = (int)Microsoft.Win32.Registry.GetValue(PreviousBundle, "TopOf", "");
            previousItem.Version = (int)Microsoft.Win32.Registry.GetValue(PreviousBundle, "Version", "");
            previousItem.BundleType = Microsoft.Win32.Registry.GetValue(PreviousBundle, "Type", "").ToString();
            previousItem.Guid = Microsoft.Win32.Registry.GetValue(PreviousBundle, "Guid", "").ToString();
            // The stored text must match the pattern exactly, read with the current culture; on
            // any failure the exception is swallowed and InstalledDate stays at DateTime.MinValue,
            // unlike the TryParse used by GetLastInstalledBundleInfo.
            try
            {
                previousItem.InstalledDate = DateTime.ParseExact(Microsoft.Win32.Registry.GetValue(PreviousBundle, "InstalledDate", "").ToString(), "ddd dd MMM yyyy h:mm tt", null);
            }
            catch { }
            previousItem.PreviousBundle = Microsoft.Win32.Registry.GetValue(PreviousBundle, "PreviousBundle", "").ToString();
            previousItem.InstalledComponents = Microsoft.Win32.Registry.GetValue(PreviousBundle, "InstalledComponents", "").ToString();
            previousItem.Status = Microsoft.Win32.Registry.GetValue(PreviousBundle, "Status", "").ToString();

            return previousItem;
        }


    }



}
