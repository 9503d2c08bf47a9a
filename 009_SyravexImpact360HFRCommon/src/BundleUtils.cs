/*
 * Reads bundle data from two sources and maps it onto BundleItem. Package manifests such as
 * BundleInfo.xml are deserialized with XmlSerializer into the generated BundleInfo types and
 * converted bundle by bundle. Installed bundles are read from the Install registry node, local or
 * remote, where Current holds one subkey per bundle, each linked backwards by a PreviousBundle
 * path. Registry readers first obtain a root through GetRootLocalRegistryKey, then pick the native
 * or Wow6432Node install key through GetInstallRegKeyNode. Component helpers query or change
 * entries under the Windows Uninstall key by GUID through RegistryHKey, and RetrieveBrandingInfo
 * fills BrandingInfo from an XML file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using Syravex.Impact360.HFR_Common.BundleInfoMetadata;
using Syravex.Impact360.SRValidator.Common;
using System.Diagnostics;
using System.Xml;

namespace Syravex.Impact360.HFR_Common
{
    public class BundleUtils
    {
        /// <summary>
        /// Deserializes BundleInfo.xml and builds a BundleItem per entry; each loop pass replaces
        /// bundle, so the method returns the last Bundle entry listed, or null if the loop never
        /// runs or the file is absent.
        /// </summary>
        public static BundleItem GetBundleInfoFile()
        {
            Utils.WriteInfo("BundleUtils", "Starting GetBundleInfoFile() ...");
            // The path is resolved against the AppDomain base directory rather than the working
            // directory, so the file must sit among the application's own files.
            string bundleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BundleInfo.xml");
            if (File.Exists(bundleFile))
            {
                Utils.WriteInfo("BundleUtils", string.Format("file {0} exists", bundleFile));
                List<BundleItem> items = new List<BundleItem>();

                // read the file
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(BundleInfo));
                Utils.WriteInfo("BundleUtils", "before serialize");
                BundleInfo info;
                using (FileStream file = new FileStream(bundleFile, FileMode.Open, FileAccess.Read))
                {
                    info = (BundleInfo)serializer.Deserialize(file);
                }
                Utils.WriteInfo("BundleUtils", "after serialize");
                BundleItem bundle = null;
                Utils.WriteInfo("BundleUtils", "before for each on bundles");

                foreach (BundleInfoBundlesBundle item in info.Bundles)
                {
                    bundle = new BundleItem();
                    bundle.Name = item.name;
                    // A missing or empty topof becomes 0, so topof="2" gives 2 and topof="" gives
                    // 0; version goes straight to Convert.ToInt32, which gives 0 for a missing
                    // attribute and throws FormatException for non-numeric text.
                    bundle.TopOf = string.IsNullOrEmpty(item.topof) ? 0 : Convert.ToInt32(item.topof);
                    bundle.Version = Convert.ToInt32(item.version);
                    bundle.DisplayName = item.displayName;
                    bundle.ShortName = item.shortName;
                    // ProductVersion and BuildNumber come from the root element's attributes, so
                    // every bundle read from one file shares them.
                    bundle.ProductVersion = info.ProductVersion;
                    bundle.BundleType = item.type;
                    bundle.BuildNumber = info.BuildNumber;
                    Trace.TraceInformation(string.Format("Adding Bundle:{0}", bundle));
                }

                return bundle;

            }
            else
            {
                Utils.WriteInfo("BundleUtild", string.Format("file doesn't {0} exists", bundleFile));
                return null;
            }
        }

        /// <summary>
        /// Prefers BundleInfo.xml in the application base directory and falls back to the temporary
        /// package bundle file, which throws if it is also absent; either way the bundle is matched
        /// on DisplayName, not Name.
        /// </summary>
        public static BundleItem GetCurrentBundleInfoByFile(string bundleName, string pluginName)
        {
            Utils.WriteInfo(pluginName, "Starting GetCurrentBundleInfo() ...");
            string bundleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BundleInfo.xml");
            if (File.Exists(bundleFile))
            {
                Utils.WriteInfo(pluginName, string.Format("file {0} exists", bundleFile));
                return GetCurrentBundleInfo(bundleFile, bundleName);
            }
            else
            {
                Utils.WriteInfo(pluginName, string.Format("file doesn't {0} exists", bundleFile));
                return GetCurrentBundleInfo(bundleName);
            }
        }

        /// <summary>
        /// Throws when the install node cannot be opened or has no PlatformText value;
        /// GetInstallRegKeyNode can return a native key without PlatformText when neither registry
        /// view has it, and that case also lands in the throw.
        /// </summary>
        public static String GetPlatformName(string computerName)
        {
            RegistryKey im360InstallReg = GetImpact360InstallRegKey(computerName);
            if (im360InstallReg != null && im360InstallReg.GetValue("PlatformText") != null)
            {
                return im360InstallReg.GetValue("PlatformText").ToString();
            }
            else
            {
                throw new Exception("Failed to get Platform Name version");
            }
        }


        /// <summary>
        /// Opens Install\Current for writing under the native local path only, creating it when
        /// missing; the Install key itself must already exist, or OpenSubKey returns null and the
        /// next call throws. The caller owns the returned key.
        /// </summary>
        public static RegistryKey GetRegistryCurrentPath()
        {
            RegistryKey localMachine = Registry.LocalMachine;
            // Open a subKey.
            RegistryKey im360RegKey = localMachine.OpenSubKey(@"SOFTWARE\Impact360\Install", true);
            RegistryKey bundleHistoryKey = im360RegKey.OpenSubKey("Current", true);
            if (bundleHistoryKey == null)
            {
                // CreateSubKey returns the new key opened for writing, matching the writable
                // OpenSubKey above.
                bundleHistoryKey = im360RegKey.CreateSubKey("Current");
            }
            return bundleHistoryKey;
        }

        /// <summary>
        /// Same as GetRegistryCurrentPath, but for the History subkey.
        /// </summary>
        public static RegistryKey GetRegistryHistoryPath()
        {
            RegistryKey localMachine = Registry.LocalMachine;
            // Open a subKey.
            RegistryKey im360RegKey = localMachine.OpenSubKey(@"SOFTWARE\Impact360\Install", true);
            RegistryKey bundleHistoryKey = im360RegKey.OpenSubKey("History", true);
            if (bundleHistoryKey == null)
            {
                bundleHistoryKey = im360RegKey.CreateSubKey("History");
            }
            return bundleHistoryKey;
        }

        /// <summary>
        /// Opens the local Uninstall entry named by the bundle's Guid for writing; returns null for
        /// a null or empty Guid and, through OpenSubKey, when no such entry exists.
        /// </summary>
        public static RegistryKey GetBundleUninstallEntryReg(BundleItem item)
        {
            if (string.IsNullOrEmpty(item.Guid))
            {
                return null;
            }
            RegistryKey localMachine = Registry.LocalMachine;
            string subKey = string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", item.Guid);
            Trace.TraceInformation(string.Format("Opening subkey {0}", subKey));
            RegistryKey uninstallRegKey = localMachine.OpenSubKey(subKey, true);
            return uninstallRegKey;
        }

        /// <summary>
        /// Scans every bundle subkey under Current and returns the first whose Name value equals
        /// shortBundleName, ignoring case; if none matches, it returns the first bundle read, in
        /// the order GetSubKeyNames lists them, or null when the install node or Current key is
        /// missing.
        /// </summary>
        public static BundleItem FindLastInstalledBundleByPlatform(string computerName, string shortBundleName)
        {
            RegistryKey rootReg = GetRootLocalRegistryKey(computerName);
            RegistryKey im360InstallReg = GetInstallRegKeyNode(rootReg);
            RegistryKey currentKey = null;
            if (im360InstallReg != null)
            {
                currentKey = im360InstallReg.OpenSubKey(string.Format(@"{0}", "Current"), true);
            }
            if (currentKey == null)
            {
                return null;
            }
            Trace.TraceInformation(string.Format("Reading key '{0}'", currentKey.Name));
            string[] names = currentKey.GetSubKeyNames();
            BundleItem platformBundle = null;

            foreach (string name in names)
            {
                Trace.TraceInformation("Cheking short bundle name:" + name);

                // Each call opens and closes its own root key, so a remote scan connects once per
                // subkey; the match uses the stored Name value, not the subkey name.
                BundleItem currBundle = GetLastInstalledBundleInfo(computerName, name);
                if (string.Compare(currBundle.Name, shortBundleName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return currBundle;
                }
                else
                {
                    if (platformBundle == null && currBundle != null)
                    {
                        platformBundle = currBundle;
                    }

                }
            }
            return platformBundle;
        }

        /// <summary>
        /// An empty computer name makes GetRootLocalRegistryKey use the local HKLM.
        /// </summary>
        public static BundleItem GetLastInstalledBundleInfo(string bundleName)
        {
            return GetLastInstalledBundleInfo(string.Empty, bundleName) ;
        }


        /// <summary>
        /// Reads Current\bundleName under the install node chosen by GetInstallRegKeyNode and maps
        /// its values onto a new BundleItem; returns null when the subkey is absent, and closes the
        /// root key on every path.
        /// </summary>
        public static BundleItem GetLastInstalledBundleInfo(string computerName, string bundleName)
        {
            BundleItem returnBundle = null;
            RegistryKey rootReg = GetRootLocalRegistryKey(computerName);
            try
            {
                // bundleName is used directly as the subkey name under Current, so it must match
                // the key name, not the DisplayName.
                string subKey = string.Format(@"{0}\{1}", "Current", bundleName);
                RegistryKey im360InstallReg = GetInstallRegKeyNode(rootReg);
                RegistryKey bundleReg =null;
                if (im360InstallReg != null)
                {
                    Trace.TraceInformation(string.Format("Opening subkey '{0}'", subKey));
                    bundleReg = im360InstallReg.OpenSubKey(subKey, true);
                }
                if (bundleReg != null)
                {
                    Trace.TraceInformation(string.Format("Subkey {0} was found. Getting data.", subKey));
                    returnBundle = new BundleItem();
                    string nA = string.Empty;
                    returnBundle.Name = bundleReg.GetValue("Name", nA).ToString();
                    returnBundle.DisplayName = bundleReg.GetValue("DisplayName", nA).ToString();
                    returnBundle.Status = bundleReg.GetValue("Status", nA).ToString();
                    returnBundle.InstalledComponents = bundleReg.GetValue("InstalledComponents", nA).ToString();
                    Trace.TraceInformation(string.Format("InstalledComponents ==== 2 '{0}' ", returnBundle.InstalledComponents));
                    returnBundle.Guid = bundleReg.GetValue("Guid", nA).ToString();
                    returnBundle.PreviousBundle = bundleReg.GetValue("PreviousBundle", nA).ToString();
                    // TopOf and Version must be DWORD values; a missing value falls back to 0,
                    // while a value of another type makes the cast throw.
                    returnBundle.TopOf = (int)bundleReg.GetValue("TopOf", 0);
                    returnBundle.Version = (int)bundleReg.GetValue("Version", 0);
                    returnBundle.BundleType = bundleReg.GetValue("Type", nA).ToString();
                    DateTime installedDate;
                    // InstalledDate has no default here, so a missing value throws on ToString; a
                    // present but unparsable value leaves InstalledDate at DateTime.MinValue,
                    // because TryParse sets its out value to default on failure, and only the
                    // error is traced.
                    string strdate = bundleReg.GetValue("InstalledDate").ToString();
                    bool retVal = DateTime.TryParse(strdate, out installedDate);
                    returnBundle.InstalledDate = installedDate;
                    if (!retVal)
                    {
                        Trace.TraceError(string.Format("Failed to parse installed date:{0}", strdate));
                    }
                    Trace.TraceInformation(string.Format("Finishing getting data from Subkey '{0}' .", subKey));
                    bundleReg.Close();
                }
                else
                { Trace.TraceInformation(string.Format("Subkey {0} not found. Continuing validation.", subKey)); }
                return returnBundle;
            }
            catch (Exception ex)
            {
                // Any failure, local or remote, is traced in full and replaced by a generic
                // exception that carries no inner exception.
                Trace.TraceError(string.Format("A critical error occured trying to read the remote registry. {0}", ex.ToString()));
                throw new Exception("A critical error occured trying to read the remote registry.");
            }
            finally
            {
                rootReg.Close();
            }
        }
        
        // Special Case for 64 and 32 bits reg
        private static RegistryKey GetInstallRegKeyNode(RegistryKey root)
        {
            // Open a subKey.
            RegistryKey retVal = null;

            // Picks the Install key for the platform: the native SOFTWARE path if it has
            // PlatformText, else the Wow6432Node copy if that has PlatformText, else the native
            // key anyway, which may be null or lack PlatformText. For example, when only the
            // Wow6432Node path holds PlatformText, that key is returned.
            Trace.TraceInformation(string.Format("Opening subkey with ReadSubTree permission {0}", @"SOFTWARE\Impact360\Install"));
            RegistryKey im360InstallReg = root.OpenSubKey(@"SOFTWARE\Impact360\Install", RegistryKeyPermissionCheck.ReadSubTree);
            RegistryKey im360Wow64331 = null;
            if (im360InstallReg == null || im360InstallReg.GetValue("PlatformText") == null)
            {
                Trace.TraceInformation(string.Format("Opening subkey with ReadSubTree permission {0}", @"SOFTWARE\Wow6432Node\Impact360\Install"));
                im360Wow64331 = root.OpenSubKey(@"SOFTWARE\Wow6432Node\Impact360\Install", RegistryKeyPermissionCheck.ReadSubTree);
                if (im360Wow64331 == null || im360Wow64331.GetValue("PlatformText") == null)
                {
                    retVal = im360InstallReg;
                }
                else
                {
                    retVal = im360Wow64331;
                }

            }
            else
            {
                retVal = im360InstallReg;
            }
            Trace.TraceInformation(string.Format("GetInstallRegKeyNode returns {0}", retVal != null ? retVal.Name : "null"));
            return retVal;
        }

        /// <summary>
        /// Resolves the install node for the local machine (empty name) or a remote one in a single
        /// step, for GetPlatformName and GetSPNubmerFromReg.
        /// </summary>
        private static RegistryKey GetImpact360InstallRegKey(string computerName)
        {
            RegistryKey rootReg = GetRootLocalRegistryKey(computerName);
            return GetInstallRegKeyNode(rootReg);
        }

        /// <summary>
        /// Returns the SP value as text; the initial "0" is always replaced or the method throws,
        /// since a missing install node throws and a missing SP value makes ToString throw.
        /// </summary>
        public static String GetSPNubmerFromReg(string computerName)
        {
            string sp = "0";
            RegistryKey im360InstallReg = GetImpact360InstallRegKey(computerName);
            if (im360InstallReg != null)
            {
                sp = im360InstallReg.GetValue("SP").ToString();
            }
            else
            {
                throw new Exception("Failed to get SP version");
            }
            return sp;
        }


        /// <summary>
        /// Writes a string value under the native SOFTWARE\Impact360\Install path only, without the
        /// Wow6432Node fallback the readers use; the subkey is closed after writing and the root in
        /// finally.
        /// </summary>
        public static void SetRegImpact360InstallKey(string computerName, string keyName, string value)
        {
            RegistryKey localMachine = GetRootLocalRegistryKey(computerName);
            try
            {
                // Open a subKey.
                Trace.TraceInformation(string.Format("Opening subkey {0}", @"SOFTWARE\Impact360\Install"));
                RegistryKey im360InstallReg = localMachine.OpenSubKey(@"SOFTWARE\Impact360\Install", true);
                if (im360InstallReg != null)
                {
                    im360InstallReg.SetValue(keyName, value);
                    im360InstallReg.Close();
                }
                else
                {
                    throw new Exception(string.Format("Failed to set {0}",keyName));
                }

            }
            catch (Exception ex)
            {
                // Every failure, including the missing-key exception thrown just above, is wrapped
                // again, so its message nests the inner exception's full text.
                throw new Exception(string.Format("Exeption occured during SetRegImpact360InstallKey:{0}", ex.ToString()));
            }
            finally
            {
                localMachine.Close();
            }

        }

        /// <summary>
        /// Both outputs are set to empty first so they hold a value on every path; missing branded
        /// version values read as empty strings, while a missing install node throws and is
        /// rewrapped by the catch below.
        /// </summary>
        public static void GetInstalledVersion(string computerName, out string productVersion, out string minorVersion)
        {
            RegistryKey rootReg = GetRootLocalRegistryKey(computerName);
            productVersion = string.Empty;
            minorVersion = string.Empty;
            try
            {
                RegistryKey im360InstallReg = GetInstallRegKeyNode(rootReg);
                if (im360InstallReg != null)
                {
                    string nA = string.Empty;
                    productVersion = im360InstallReg.GetValue("BrandedDisplayVersion", nA).ToString();
                    minorVersion = im360InstallReg.GetValue("BrandedDisplayMinorVersion", nA).ToString();
                    im360InstallReg.Close();
                }
                else
                {
                    throw new Exception("Failed to read Installed Version details");
                }

            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exeption occured during reading installed version:{0}", ex.ToString()));
            }
            finally
            {
                rootReg.Close();
            }

        }

        /// <summary>
        /// A null or empty computer name yields the local HKLM key; any other name opens HKLM on
        /// that machine through OpenRemoteBaseKey, and a connection failure is traced and rethrown
        /// as a generic exception.
        /// </summary>
        public static RegistryKey GetRootLocalRegistryKey(string computerName)
        {
            RegistryKey rootReg = null;
            if (string.IsNullOrEmpty(computerName))
            {
                rootReg = Registry.LocalMachine;
                Trace.TraceInformation(string.Format("Root = LocalMachine"));
            }
            else
            {
                try
                {
                    Trace.TraceInformation(string.Format("Connecting to remote registry on {0}", computerName));
                    // This overload uses the default registry view, so the Wow6432Node lookup in
                    // GetInstallRegKeyNode is read as a literal path on the remote machine.
                    rootReg = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computerName);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(string.Format("A critical error occured trying to connect to the remote registry. {0}", ex.ToString()));
                    throw new Exception("A critical error occured trying to connect to the remote registry");
                }
            }
            return rootReg;
        }

        /// <summary>
        /// Starts from Current\bundleName in the local registry and walks back through
        /// PreviousBundle links until an entry's DisplayName equals bundleName, ignoring case;
        /// returns null when Current has no such subkey or the chain ends without a match.
        /// </summary>
        public static BundleItem FindBundleItemReg(string bundleName)
        {
            BundleItem current = GetLastInstalledBundleInfo(bundleName);
            if (current == null)
            {
                return null;
            }
            while (current != null)
            {
                Trace.TraceInformation(string.Format("Comparing '{0}' with '{1}'", current.DisplayName, bundleName));
                if (string.Compare(current.DisplayName, bundleName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    Trace.TraceInformation(string.Format("FindBundleItemReg: Bundle '{0}' is found , InstalledComponents = {1}"
                       , current.DisplayName, current.InstalledComponents));
                    return current;
                }
                else
                {
                    // GetPreviousItem returns null once PreviousBundle is empty, which ends the
                    // loop.
                    current = current.GetPreviousItem();
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the bundle list from FileUtils.TempCurrentPackageBundlePath and throws when that
        /// file does not exist.
        /// </summary>
        public static List<BundleItem> GetCurrentPackageBundles()
        {
            string file = FileUtils.TempCurrentPackageBundlePath;
            if (File.Exists(file))
            {
                return GetCurrentPackageBundles(file);
            }
            else
            {
                throw new Exception(string.Format("Error during GetCurrentPackageBundles. File {0} doesn't exist", file));
            }
        }

        /// <summary>
        /// Parses the stored type name, ignoring case; Enum.Parse also accepts numeric text and
        /// throws ArgumentException for a name that is not a BundleType member.
        /// </summary>
        public static BundleType GetBundleType(BundleItem item)
        {
            return (BundleType)Enum.Parse(typeof(BundleType), item.BundleType, true);
        }

        /// <summary>
        /// Maps every Bundle element of the given file to a BundleItem in file order, using the
        /// same conversions as GetBundleInfoFile; the file must exist or FileStream throws.
        /// </summary>
        public static List<BundleItem> GetCurrentPackageBundles(string file)
        {
            Trace.TraceInformation(string.Format("GetCurrentPackageBundles started ... with file :{0}", file));
            List<BundleItem> items = new List<BundleItem>();

            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(BundleInfo));

            BundleInfo info;
            using (FileStream file1 = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                info = (BundleInfo)serializer.Deserialize(file1);
            }
            BundleItem bundle;
            foreach (BundleInfoBundlesBundle item in info.Bundles)
            {
                bundle = new BundleItem();
                bundle.Name = item.name;
                bundle.TopOf = string.IsNullOrEmpty(item.topof) ? 0 : Convert.ToInt32(item.topof);
                bundle.Version = Convert.ToInt32(item.version);
                bundle.DisplayName = item.displayName;
                bundle.ShortName = item.shortName;
                bundle.ProductVersion = info.ProductVersion;
                bundle.BundleType = item.type;
                bundle.BuildNumber = info.BuildNumber;
                items.Add(bundle);
                Trace.TraceInformation(string.Format("Adding Bundle:{0}", bundle));
            }
            return items;

        }


        /// <summary>
        /// Loads the given manifest and returns the first bundle whose DisplayName matches
        /// bundleName.
        /// </summary>
        public static BundleItem GetCurrentBundleInfo(string fileName, string bundleName)
        {
            List<BundleItem> items = GetCurrentPackageBundles(fileName);
            return SearchForBundle(items, bundleName);
        }

        /// <summary>
        /// Same search, run against the temporary package bundle file, which must exist.
        /// </summary>
        public static BundleItem GetCurrentBundleInfo(string bundleName)
        {
            Trace.WriteLine("GetCurrentBundleInfo - " + bundleName);
            List<BundleItem> items = GetCurrentPackageBundles();
            return SearchForBundle(items, bundleName);
        }


        /// <summary>
        /// Deletes one value from the Uninstall entry for guid and returns the RegistryHKey result;
        /// any exception is traced and turned into -1.
        /// </summary>
        public static int DeleteComponentField(string guid, string fieldName)
        {
            try
            {
                UIntPtr key = RegistryHKey.GetRegistryKeyHandle(string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", guid));
                int retval = RegistryHKey.DeleteValue(key, fieldName, false);
                return retval;


            }
            catch (Exception e)
            {
                Trace.WriteLine("Error in DeleteComponentField:" + e.ToString());
                return -1;
            }

        }

        /// <summary>
        /// Writes one value to the Uninstall entry for guid and returns the RegistryHKey result, or
        /// -1 after tracing any exception.
        /// </summary>
        public static int SetComponentField(string guid, string fieldName, string value)
        {
            try
            {

                UIntPtr key = RegistryHKey.GetRegistryKeyHandle(string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", guid));
                int retval = RegistryHKey.SetValue(key, fieldName, value);
                return retval;

                
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error in SetComponentField:" + e.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Builds an InstalledComponent from the Uninstall entry's DisplayVersion, DisplayName and
        /// Publisher; returns null when both DisplayVersion and DisplayName are empty or any step
        /// throws, so Publisher alone never counts as installed.
        /// </summary>
        public static InstalledComponent IsComponentAlreadyInstalled(string guid)
        {
            InstalledComponent item = new InstalledComponent();
            item.Guid = guid;
            try
            {
                UIntPtr key = RegistryHKey.GetRegistryKeyHandle(string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", guid));
                item.Version = RegistryHKey.GetValue(key, "DisplayVersion", "").ToString();
                item.DisplayName = RegistryHKey.GetValue(key, "DisplayName", "").ToString();
                item.Publisher = RegistryHKey.GetValue(key, "Publisher", "").ToString();

                if (string.IsNullOrEmpty(item.Version) && string.IsNullOrEmpty(item.DisplayName))
                {
                    return null;
                }


            }
            catch (Exception retException)
            {
                Trace.WriteLine(string.Format("IsComponentAlreadyInstalled return error:{0}", retException.ToString()));
                return null;
            }
            return item;
        }

        /// <summary>
        /// Outputs are preset so every return path leaves them defined; after an exception they may
        /// hold values read before the failure.
        /// </summary>
        public static bool IsComponentAlreadyInstalled(string guid, out string version, out string displayName, out bool isKBInstalled)
        {
            version = "";
            displayName = "";
            isKBInstalled = false;

            try
            {
                UIntPtr key = RegistryHKey.GetRegistryKeyHandle(string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", guid));
                version = RegistryHKey.GetValue(key, "DisplayVersion", "").ToString();
                displayName = RegistryHKey.GetValue(key, "DisplayName", "").ToString();
                string LatestHotfixId = RegistryHKey.GetValue(key, "LatestHotfixId", "").ToString();
                // Any non-empty LatestHotfixId marks a hotfix as installed, even when the method
                // then returns false because DisplayVersion and DisplayName are both empty.
                isKBInstalled = (LatestHotfixId != "");

                if (string.IsNullOrEmpty(version) && string.IsNullOrEmpty(displayName))
                {
                    return false;
                }


            }
            catch (Exception retException)
            {
                Trace.WriteLine(string.Format("IsComponentAlreadyInstalled return error:{0}", retException.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same presence test as the overload above without the hotfix flag: returns true only when
        /// DisplayVersion or DisplayName is non-empty and no exception occurred.
        /// </summary>
        public static bool IsComponentAlreadyInstalled(string guid, out string version, out string displayName)
        {
            version = "";
            displayName = "";
            try
            {
                UIntPtr key = RegistryHKey.GetRegistryKeyHandle(string.Format(@"{0}\{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", guid));
                version = RegistryHKey.GetValue(key, "DisplayVersion", "").ToString();
                displayName = RegistryHKey.GetValue(key, "DisplayName", "").ToString();

                if (string.IsNullOrEmpty(version) && string.IsNullOrEmpty(displayName))
                {
                    return false;
                }


            }
            catch (Exception retException)
            {
                Trace.WriteLine(string.Format("IsComponentAlreadyInstalled return error:{0}", retException.ToString()));
                return false;
            }

            
            return true;
        }

        /// <summary>
        /// Scans the list in order, comparing DisplayName with bundleName under the invariant
        /// culture and ignoring case; the first match wins when names repeat, and null means none
        /// matched.
        /// </summary>
        public static BundleItem SearchForBundle(List<BundleItem> items, string bundleName)
        {
            Trace.WriteLine(string.Format("SearchForBundle started ,search for {0}", bundleName));
            foreach (BundleItem item in items)
            {
                Trace.WriteLine(string.Format("Comparing {0} with {1}", bundleName, item.DisplayName));
                if (string.Compare(item.DisplayName, bundleName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return item;
                }
            }
            return null;
        }

        

      
        
        /// <summary>
        /// For an SP bundle the SP number is its own Version; for any other type it is TopOf. For
        /// example, type SP with Version 3 and TopOf 2 gives 3, while another type with the same
        /// numbers gives 2.
        /// </summary>
        public static int FindSPNumber(BundleItem bundle)
        {
            bool isSP = false;
            if (string.Compare(bundle.BundleType, "SP", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                isSP = true;
            }

            int TopOfValue = (isSP ? bundle.Version : bundle.TopOf);
            return TopOfValue;
        }

        /// <summary>
        /// Returns a BrandingInfo with all fields null when FileUtils.TempBrandingInfoFile is
        /// absent; otherwise it copies four known child elements of the first BrandingInformation
        /// element, ignores other names and leaves DirectoryName unset.
        /// </summary>
        public static BrandingInfo RetrieveBrandingInfo()
        {
            BrandingInfo retVal = new BrandingInfo();
            if (File.Exists(FileUtils.TempBrandingInfoFile))
            {
                XmlDocument xDoc = new XmlDocument();
                // A null XmlResolver stops the load from fetching external DTDs or entities.
                xDoc.XmlResolver = null;
                xDoc.Load(FileUtils.TempBrandingInfoFile);
                XmlNodeList parentNode = xDoc.GetElementsByTagName("BrandingInformation");

                // Item(0) is null when the document has no BrandingInformation element, so such a
                // file makes this loop throw; a repeated child name overwrites the earlier value.
                foreach (XmlNode current in parentNode.Item(0).ChildNodes)
                {
                    switch (current.Name)
                    {
                        case "BrandName": retVal.BrandName = current.InnerText; break;
                        case "BrandVersion": retVal.BrandVersion = current.InnerText; break;
                        case "ProductName": retVal.ProductName = current.InnerText; break;
                        case "ProductShortName": retVal.ProductShortName = current.InnerText; break;
                        default: break;
                    }
                }
            }

            return retVal;
        }
    }
}
