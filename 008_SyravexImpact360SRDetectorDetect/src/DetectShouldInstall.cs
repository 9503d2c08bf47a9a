/*
 * Decides, before an install run, which kit components and hotfixes should be skipped, and writes
 * those decisions plus machine facts into the detector table passed to ExpandDetector.
 * ExpandDetector fills the table from the registry, LastDB.xml and BrandingInfo.xml, reads the
 * platform name, collects the components recorded by the current package's bundles and probes for
 * tomcat8.exe. It then runs DetectShouldInstallHFR, which walks KitContent.xml and afterwards
 * KitContent_1/2/3_Hotfixes.xml in that order. Each entry is compared with what the machine
 * reports as installed and with versions already chosen earlier in the same run. Instance fields
 * carry this state between the steps. Skips are written as table entries keyed by GUID, by GUID
 * plus version, or by GUID plus version plus an occurrence index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Detector.DataManagement;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using SRCommon;
using D = Detector.DetectorInterface;
using System.Xml.Schema;
using System.Reflection;
using System.Text.RegularExpressions;
using Syravex.Impact360.HFR_Common;
using Syravex.Impact360.SRValidator.HFRValidationPlugin.LastDBMetaData;

namespace Syravex.Impact360.SRDetector.DetectShouldInstall
{
    /// <summary>
    /// Detector plug-in that receives the shared parameter table, adds sections to it and returns
    /// the same table object. Its methods share state through the private fields below, so a single
    /// ExpandDetector call depends on the order in which they run.
    /// </summary>
    public class DetectShouldInstall : D.IExpandDetector
    {
        /// <summary>
        /// Returned by the Name property. This is the text the host sees for this detector.
        /// </summary>
        private const string DETECTOR_NAME = "Detect componets that are not installed by SR. (Manually)";
        /// <summary>
        /// Section that lists components found installed but not recorded by the current package.
        /// Keys are component GUIDs and values are component names.
        /// </summary>
        private const string SR_INSTALLED_SECTION = "ComponentsNotInstalledBySR";
        /// <summary>
        /// Section for version and platform values read from the install registry key and the
        /// OEM_BRAND_NAME environment variable.
        /// </summary>
        private const string INFO_PARAMETERS_SECTION = "InfoParametersSection";
        /// <summary>
        /// Section that mirrors the property name/value pairs read from LastDB.xml.
        /// </summary>
        private const string PROPERTIES_INSTALLED_SECTION = "SRPropertiesDB";
        private const string EXTRACTION_MANAGER_PLATFORM_NAME = "Extraction Manager";
        /// <summary>
        /// Section that receives every value under the first subkey of the install key's Current
        /// branch.
        /// </summary>
        private const string LATEST_BUNDLE_INSTALLED_SECTION = "LatestBundle";
        /// <summary>
        /// Section for version-specific skips, with keys of the form GUID-Version, or Name-Version
        /// when the GUID is empty.
        /// </summary>
        private const string SKIP_INSTALL_GUID_VERSION = "SkipInstall_GUIDVersion";
        /// <summary>
        /// Section for version-specific skips that also carry an occurrence count, with keys of the
        /// form GUID-Version-Index.
        /// </summary>
        private const string SKIP_INSTALL_GUID_VERSION_INDEX = "SkipInstall_GUIDVersionIndex";


        /// <summary>
        /// Main skip section. It holds component-wide skips keyed by GUID or Name, and step skips
        /// keyed like "2_Pre Steps" or "3_WFODeploy".
        /// </summary>
        private const string SKIP_INSTALL = "SkipInstall";

        /// <summary>
        /// Native registry enumeration used by the parameterless GetAdoptOpenJDKVersion on a raw
        /// key handle. It returns 0 on success, and lpcbName is in/out: it holds the buffer size
        /// going in and the name length coming out.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern int RegEnumKeyEx(UIntPtr hkey, UInt32 index, System.Text.StringBuilder lpName, ref UInt32 lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, out long lpftLastWriteTime);

        /// <summary>
        /// Components, with GUID, version and name, listed in the installed-components files of the
        /// bundles that make up the current package. Filled once per ExpandDetector call and
        /// searched in DetectShouldInstallHFR to tell whether an installed component came from this
        /// package.
        /// </summary>
        private List<Component> installedComponentsByThisSR = new List<Component>();
        /// <summary>
        /// Property names already taken from LastDB.xml. Only the first value seen for a name is
        /// kept, and because the field outlives one call, names added earlier are not written
        /// again.
        /// </summary>
        private Dictionary<string, string> dictSRProperties = new Dictionary<string, string>();
        /// <summary>
        /// Platform text from the registry. IsComponentInPlatform matches against it, so it must be
        /// set before any component pass runs.
        /// </summary>
        private string _platform = "";
        /// <summary>
        /// Becomes true when the run is an HFR bundle, when a hotfix folder has something to
        /// install, or when folder 2 of a security kit is empty. DetectShouldInstallHFDTFolder
        /// reads it for folder 3 to decide whether to check the deploy log.
        /// </summary>
        private bool _WFODeployExist = false;
        /// <summary>
        /// True when tomcat8.exe exists under any of the probed folders. When set, hotfix entries
        /// whose name contains "tomcat" are skipped in the hotfix folders.
        /// </summary>
        private bool _isTomcat8Installed = false;
        /// <summary>
        /// Maps an upper-cased GUID to the version that an earlier step will install. The
        /// KitContent.xml pass adds only the first version per GUID, while the hotfix folders
        /// overwrite it. Later folders compare against this map to drop lower or equal versions.
        /// </summary>
        private Dictionary<string, string> _dictCompToBeInstalled = new Dictionary<string, string>();

        /// <summary>
        /// Counts how often each "GUID-Version" pair has been seen across all hotfix folders. The
        /// count becomes the index used in SkipInstall_GUIDVersionIndex keys.
        /// </summary>
        private Dictionary<string, int> _dictCompVer = new Dictionary<string, int>();

        /// <summary>
        /// Descriptive "Name | GUID | Version" lines for components chosen in the KitContent.xml
        /// pass. Nothing in the shown code reads this list.
        /// </summary>
        private List<string> _listCalcToBeInstalled = new List<string>();

        public string Name
        {
            get
            {
                return DETECTOR_NAME;
            }
        }

        /// <summary>
        /// The constructor only logs. All state is built by ExpandDetector.
        /// </summary>
        public DetectShouldInstall()
        {
            Logger.Debug("Syravex.Impact360.SRDetector.DetectShouldInstall Initialized");
        }

        /// <summary>
        /// Entry point. Runs the steps in a fixed order on the caller's table and returns that same
        /// table. Exceptions from the steps that don't catch their own, such as LastDB.xml
        /// deserialization or the component passes, propagate to the caller. The fields are not
        /// cleared here, so calling again on the same instance keeps dictionary entries from the
        /// earlier call.
        /// </summary>
        public ExtractedParamsTableWrap ExpandDetector(ExtractedParamsTableWrap detectorTable)
        {
            // Must come before DetectShouldInstallHFR, because IsComponentInPlatform compares
            // against _platform.
            _platform = GetPlatformName();
            Logger.Debug("platform name  = " + _platform);

            // Runs before InsertBrandInfoIntoDetectionTable, so the OEM_BRAND_NAME written here is
            // the value the process sees before branding is applied in this call.
            InsertInfoParametersIntoDetectionTable(detectorTable);
            InsertCurrentBundleIntoDetectionTable(detectorTable);
            ReadSRProperties(detectorTable);
            InsertBrandInfoIntoDetectionTable(detectorTable);


            // Replaces any list from an earlier call. The HFR pass needs this list to be filled
            // first.
            installedComponentsByThisSR = GetAllInstalledComponentsByCurrentSR();
            //during SR installation, there is a dependency on product IMPACT360SOFTWAREDIR
            string softwareDir = Environment.GetEnvironmentVariable("IMPACT360SOFTWAREDIR");
            // The {0} placeholder survives Path.Combine and is filled per folder below. For
            // example, a software dir of D:\Soft with "Tomcat" gives
            // D:\Soft\Tomcat\bin\tomcat8.exe.
            string tomcatExePath = Path.Combine(softwareDir, @"{0}\bin\tomcat8.exe");

            // Each following line ORs in one more folder, so the flag is true if any of the five
            // candidate folders has tomcat8.exe.
            _isTomcat8Installed = File.Exists( string.Format(tomcatExePath, "Tomcat"));
            _isTomcat8Installed = _isTomcat8Installed || File.Exists(string.Format(tomcatExePath, "Tomcat Miner"));
            _isTomcat8Installed = _isTomcat8Installed || File.Exists(string.Format(tomcatExePath, "TrsTomcat64"));
            _isTomcat8Installed = _isTomcat8Installed || File.Exists(string.Format(tomcatExePath, "CFtomcat64"));
            _isTomcat8Installed = _isTomcat8Installed || File.Exists(string.Format(tomcatExePath, "SpeechCattomcat64"));

            if(_isTomcat8Installed)
                Logger.Debug("Tomcat 8 is installed");
            else
                Logger.Debug("Tomcat 10 is installed");

            // Runs last because it depends on _platform, installedComponentsByThisSR and
            // _isTomcat8Installed, all set above.
            DetectShouldInstallHFR(detectorTable);

            return detectorTable;
        }

        /// <summary>
        /// Builds the list of components that the current package's bundles recorded as installed.
        /// For each bundle from GetCurrentPackageBundles it looks up the registry entry by
        /// DisplayName and reads the installed-components file that entry points to. Every item in
        /// that file becomes a Component entry. A bundle whose lookup throws or returns null adds
        /// nothing. The result can therefore be empty, which makes every installed component count
        /// as "not installed by this SR" later.
        /// </summary>
        private List<Component> GetAllInstalledComponentsByCurrentSR()
        {
            List<Component> installedComponentsByThisSR = new List<Component>();
            Logger.Debug("GetAllInstalledComponentsByCurrentSR started");
            List<BundleItem> variousBundles = BundleUtils.GetCurrentPackageBundles();
            foreach (BundleItem bundle in variousBundles)
            {
                Logger.Debug("Search for bundle:" + bundle.DisplayName);
                BundleItem foundItem = null;
                // A lookup failure is treated the same as a missing bundle. The exception is
                // swallowed, and foundItem stays null.
                try
                {
                    foundItem = BundleUtils.FindBundleItemReg(bundle.DisplayName);
                }
                catch
                {
                }
                if (foundItem == null)
                {
                    Logger.Debug(string.Format("Bundle {0} is not found .Not installed.", bundle.DisplayName));
                    continue;
                }

                Logger.Debug(string.Format("Bundle {0} is found .File Path = '{1}'.", foundItem.DisplayName, foundItem.InstalledComponents));
                // InstalledComponents on the found item holds the path of the file to read, as the
                // log line above shows. Errors while reading it are not caught here.
                InstalledComponentsMetaData.InstalledComponents uStats = InstalledComponentsUtils.ReadInstalledComponentsFromFile(foundItem.InstalledComponents);
                foreach (InstalledComponentsMetaData.InstalledComponentsInstalledComponent currComponent in uStats.Items)
                {
                    Logger.Debug(string.Format("Adding component Guid = {0}, Version= {1} ", currComponent.GUID, currComponent.Version));
                    installedComponentsByThisSR.Add(new Component(currComponent.GUID, currComponent.Version, currComponent.Name));
                }
            }
            Logger.Debug("GetAllInstalledComponentsByCurrentSR  finished");
            return installedComponentsByThisSR;
        }

        /// <summary>
        /// Copies every child element of the first BrandingInformation element in BrandingInfo.xml
        /// into the "Branding" section, keyed by the element name. When the run is an upgrade kit
        /// or new install, four known names also update machine-level environment variables, and
        /// BrandName and ProductShortName also write install registry values. If the file is
        /// missing, only a warning is logged.
        /// </summary>
        private void InsertBrandInfoIntoDetectionTable(ExtractedParamsTableWrap detectorTable)
        {
            Logger.Info("InsertBrandInfoIntoDetectionTable started ...");

            // BrandingInfo.xml is expected next to the executing assembly.
            string brandingInfoPath = $"{GetCurrentLocation()}\\{"BrandingInfo.xml"}";

            if (File.Exists(brandingInfoPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(brandingInfoPath);
                string sectionName = "Branding";
                XmlNodeList nodeList = doc.GetElementsByTagName("BrandingInformation");
                foreach (XmlNode xmlNode in nodeList.Item(0).ChildNodes)
                {
                    detectorTable.ChangeParam(sectionName, xmlNode.Name, xmlNode.InnerText);
                    Logger.Info($"Entry was added to detection table , section = {sectionName}, name {xmlNode.Name}, value = {xmlNode.InnerText}");

                    // Stays empty for element names not listed in the switch, so those elements
                    // only go to the table.
                    string envVariableToChange = "";
                    switch (xmlNode.Name)
                    {
                        case "BrandName":
                            envVariableToChange = "OEM_BRAND_NAME";
                            // IsRunningFromUpgradeKit re-reads the package bundles on each call.
                            // It is evaluated again in the check after the switch.
                            if (IsRunningFromUpgradeKit())
                            {
                                Logger.Info($"Going to change install registry {envVariableToChange} = {xmlNode.InnerText}");
                                // For BrandName, the install registry gets a value with the same
                                // name as the environment variable, OEM_BRAND_NAME.
                                BundleUtils.SetRegImpact360InstallKey(String.Empty, envVariableToChange, xmlNode.InnerText);
                            }
                            break;
                        case "BrandVersion":
                            envVariableToChange = "OEM_BRAND_VERSION";
                            break;
                        case "ProductName":
                            envVariableToChange = "OEM_PRODUCT_NAME";
                            break;
                        case "ProductShortName":
                            envVariableToChange = "OEM_PRODUCT_SHORT_NAME";

                            if (IsRunningFromUpgradeKit())
                            {
                                Logger.Info($"Going to change install registry ProductBrandName = {xmlNode.InnerText}");
                                // For ProductShortName, the registry value name, ProductBrandName,
                                // differs from the environment variable set below.
                                BundleUtils.SetRegImpact360InstallKey(String.Empty, "ProductBrandName", xmlNode.InnerText);
                            }
                            break;
                        default: break;
                    }

                    // Only runs when the switch chose a variable and the bundle type is UpgradeKit
                    // or NewInstall.
                    if (!string.IsNullOrEmpty(envVariableToChange) && IsRunningFromUpgradeKit())
                    {
                        Logger.Info($"Going to change environment variable {envVariableToChange} = {xmlNode.InnerText}");
                        // Machine-level variables are written to the system environment, which
                        // needs administrative rights. The running process's own environment block
                        // is not changed by this target.
                        Environment.SetEnvironmentVariable(envVariableToChange, xmlNode.InnerText, EnvironmentVariableTarget.Machine);
                    }
                }
            }
            else
            {
                Logger.Warn($"File {brandingInfoPath} doesn't exist");
            }

            Logger.Info("InsertBrandInfoIntoDetectionTable completed");
        }

        /// <summary>
        /// Writes PlatformText, Version, Minor Version and SP from the install registry key,
        /// defaulting to "" or "0", plus the current OEM_BRAND_NAME environment value. Any
        /// exception stops the remaining writes and is only logged, so the table may hold some of
        /// these values and not others.
        /// </summary>
        private void InsertInfoParametersIntoDetectionTable(ExtractedParamsTableWrap detectorTable)
        {
            Logger.Info("InsertInfoParametersIntoDetectionTable started ...");

            try
            {
                detectorTable.ChangeParam(INFO_PARAMETERS_SECTION, "PlatformText",
                                          ExtractRegistryHelper(@"SOFTWARE\Impact360\Install", "PlatformText", ""));
                detectorTable.ChangeParam(INFO_PARAMETERS_SECTION, "Version",
                                          ExtractRegistryHelper(@"SOFTWARE\Impact360\Install", "Version", "0"));
                detectorTable.ChangeParam(INFO_PARAMETERS_SECTION, "Minor Version",
                                          ExtractRegistryHelper(@"SOFTWARE\Impact360\Install", "Minor Version", "0"));
                detectorTable.ChangeParam(INFO_PARAMETERS_SECTION, "SP",
                                          ExtractRegistryHelper(@"SOFTWARE\Impact360\Install", "SP", "0"));

                detectorTable.ChangeParam(INFO_PARAMETERS_SECTION, "OEM_BRAND_NAME",Environment.GetEnvironmentVariable("OEM_BRAND_NAME"));
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Error in the  InsertInfoParametersIntoDetectionTable : {0} ", e.ToString()));
            }
            Logger.Info("InsertInfoParametersIntoDetectionTable finished");
        }

        /// <summary>
        /// Copies the values of one subkey under the install key's Current branch into the
        /// LatestBundle section. Only the first name returned by GetSubKeyNames is used, and the
        /// subkey name itself appears only in the log. Missing keys leave the table unchanged, and
        /// errors are logged and not rethrown.
        /// </summary>
        private void InsertCurrentBundleIntoDetectionTable(ExtractedParamsTableWrap detectorTable)
        {
            Logger.Info("InsertCurrentBundleIntoDetectionTable started ...");

            string sectionName;
            try
            {
                RegistryKey keyToRead = Registry.LocalMachine.OpenSubKey(string.Format(@"{0}\{1}", @"SOFTWARE\Impact360\Install", "Current"));

                if (keyToRead != null)
                {
                    string[] subKeys = keyToRead.GetSubKeyNames();
                    if (subKeys != null && subKeys.Length > 0)
                    {
                        sectionName = subKeys.GetValue(0).ToString();
                        RegistryKey subKeyToRead = keyToRead.OpenSubKey(sectionName);
                        foreach (String valueName in subKeyToRead.GetValueNames())
                        {
                            // A value that disappears between enumeration and read yields the ""
                            // default instead of null, so the ToString below has something to work
                            // on.
                            object val = subKeyToRead.GetValue(valueName, "");

                            Logger.Debug($"Insert into section {sectionName} , ValueName = {valueName}, Value = {val}");
                            detectorTable.ChangeParam(LATEST_BUNDLE_INSTALLED_SECTION, valueName, val.ToString());
                        }
                        subKeyToRead.Close();
                    }
                    keyToRead.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Error in the  InsertCurrentBundleIntoDetectionTable : {0} ", e.ToString()));
            }
            Logger.Info("InsertCurrentBundleIntoDetectionTable finished");
        }

        /// <summary>
        /// Reports whether the first bundle of the current package has BundleType equal to the HFR
        /// enum name, compared case-sensitively. An empty bundle list or any error gives false,
        /// because the index access throws inside the try.
        /// </summary>
        private bool IsHFR()
        {
            bool bRes = false;


            try
            {
                List<BundleItem> bundles = BundleUtils.GetCurrentPackageBundles();
                Logger.Debug(bundles[0].ToString());
                if (string.Compare(bundles[0].BundleType, BundleType.HFR.ToString(), false) == 0)
                {
                    bRes = true;
                }
            }
            catch
            { }

            Logger.Debug("### is HFR is set to " + bRes.ToString());

            return bRes;
        }

        /// <summary>
        /// Same check as IsHFR, but against the literal "SK". Only the first bundle decides the
        /// result.
        /// </summary>
        private bool IsSecurityKit()
        {
            bool bRes = false;

            try
            {
                List<BundleItem> bundles = BundleUtils.GetCurrentPackageBundles();
                Logger.Debug(bundles[0].ToString());
                if (string.Compare(bundles[0].BundleType, "SK", false) == 0)
                {
                    bRes = true;
                }
            }
            catch
            { }

            Logger.Debug("### is Security Kit is set to " + bRes.ToString());

            return bRes;
        }

        /// <summary>
        /// True when the first bundle's type matches either UpgradeKit or NewInstall exactly,
        /// case-sensitively. The branding step uses this to decide whether to touch the machine
        /// environment and registry.
        /// </summary>
        private bool IsRunningFromUpgradeKit()
        {
            bool bRes = false;

            try
            {
                List<BundleItem> bundles = BundleUtils.GetCurrentPackageBundles();
                Logger.Debug(bundles[0].ToString());
                if (string.Compare(bundles[0].BundleType, BundleType.UpgradeKit.ToString(), false) == 0 ||
                    string.Compare(bundles[0].BundleType, BundleType.NewInstall.ToString(), false) == 0)
                {
                    bRes = true;
                }
            }
            catch
            {
                bRes = false;
            }

            Logger.Debug("### fromUpgrade is set to " + bRes.ToString());

            return bRes;
        }

        /// <summary>
        /// Picks the GUID used for platform and installed-state lookups. A green MSI uses its own
        /// GUID, and a hotfix or GGTemplate uses ParentGUID, so hotfixes are matched against the
        /// component they patch. A null result becomes "", and anything else is upper-cased so
        /// later string comparisons against upper-case GUIDs line up. The isGGTemplate and
        /// printLogs flags only change what is logged.
        /// </summary>
        private string GetComponentGUID(ComponentsInfoComponent component, bool isGreenMSI, bool isGGTemplate, bool printLogs)
        {
            if(printLogs)
                Logger.Debug("GetComponentGUID - Start - is component null? " + (component == null).ToString());
            string guid = "";
            if (isGreenMSI)
            {
                guid = component.GUID;
                if(printLogs)
                    Logger.Debug(string.Format("Checking green component {0}, GUID:{1}", component.DisplayName, guid));
            }
            else
            {
                guid = component.ParentGUID;
                if (printLogs)
                {
                    if (isGGTemplate)
                        Logger.Debug(string.Format("Checking GGTemplate component {0}, Parent GUID:{1}", component.DisplayName, guid));
                    else
                        Logger.Debug(string.Format("Checking hotfix component {0}, Parent GUID:{1}", component.DisplayName, guid));
                }
            }

            if (guid == null)
            {
                guid = "";
            }
            else
            {
                guid = guid.ToUpper();
            }

            return guid;
        }

        /// <summary>
        /// Looks up a component in ComponentsToPlatforms.xml, which sits next to the assembly and
        /// is reloaded on every call, and reports whether its Platforms list contains the current
        /// platform. A Component entry matches on a non-empty equal GUID or a non-empty equal Name,
        /// and the first match decides. A component missing from the file returns false, which
        /// callers treat as a skip. A missing Name, GUID or Platforms child element in an entry
        /// throws.
        /// </summary>
        private bool IsComponentInPlatform(string guid, string name)
        {
            string brandingInfoPath = $"{GetCurrentLocation()}\\{"ComponentsToPlatforms.xml"}";
            guid = guid.ToUpper();

            Logger.Debug("IsComponentInPlatform - " + name + " " + guid);

            XmlDocument doc = new XmlDocument();
            doc.Load(brandingInfoPath);

            XmlNodeList nodeList = doc.GetElementsByTagName("Component");
            foreach (XmlNode xmlNode in nodeList)
            {
                string nameToCheck = xmlNode.SelectSingleNode("Name").InnerText;
                string guidToCheck = xmlNode.SelectSingleNode("GUID").InnerText;
                guidToCheck = (guidToCheck ?? "").ToUpper();
                string platforms = xmlNode.SelectSingleNode("Platforms").InnerText;
                // && binds tighter than ||, so this reads as (GUID matches and is not empty) or
                // (name matches and is not empty).
                if (guid == guidToCheck && guid != "" || name == nameToCheck && name != "")
                {
                    // Wrapping both sides in commas makes this a whole-item match. For platforms
                    // "A,B" and _platform "B", ",A,B," contains ",B,", so it fits. Platform "A"
                    // would not match a list of "AB".
                    if (("," + platforms + ",").IndexOf("," + _platform + ",") == -1)
                    {
                        Logger.Debug("Component platform list (" + platforms + ") does not fit to current platform (" + _platform + ")");
                        return false;
                    }
                    else
                    {
                        Logger.Debug("Component platform list (" + platforms + ") fit to current platform (" + _platform + ")");
                        return true;
                    }
                }
            }
            Logger.Debug("Component was not found in ComponentsToPlatforms.xml");
            return false;
        }

        /// <summary>
        /// Deserializes a ComponentsInfo file from the assembly's folder. It returns null when the
        /// file is absent, and parse errors propagate to the caller.
        /// </summary>
        private ComponentsInfo LoadKitContent(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ComponentsInfo));
            ComponentsInfo contentInfo = null;
            string contentPath = $"{GetCurrentLocation()}\\{filename}";
            Logger.Debug("Loading " + contentPath);
            if (File.Exists(contentPath))
            {
                using (FileStream fs = new FileStream(contentPath, FileMode.Open, FileAccess.Read))
                {
                    contentInfo = (ComponentsInfo)serializer.Deserialize(fs);
                }
            }

            return contentInfo;
        }

        /// <summary>
        /// Main pass over KitContent.xml. Each component is classified as green MSI, hotfix or
        /// GGTemplate, then checked against platform, special cases and installed state. It ends in
        /// one of three ways: skipped, recorded as not installed by this SR, or recorded as going
        /// to be installed. After the loop, the HFR flag and the three hotfix folders are processed
        /// in order 1, 2, 3. That order matters because each folder compares against the versions
        /// recorded by the main pass and by earlier folders.
        /// </summary>
        private void DetectShouldInstallHFR(ExtractedParamsTableWrap detectorTable)
        {
            Logger.Debug("DetectShouldInstallHFR started...");

            string flow = detectorTable.GetParam("Installation", "Flow");
            Logger.Debug("Flow: " + flow);

            // LoadKitContent returns null when KitContent.xml is missing, and the loop below
            // dereferences the result without a check.
            ComponentsInfo contentInfo = LoadKitContent("KitContent.xml");

            for (int i = 0; i < contentInfo.Items.Length; i++)
            {
                ComponentsInfoComponent component = contentInfo.Items[i];
                Logger.Debug("Component, Name: " + component.Name + ", Version: " + component.Version + ", GUID: " + component.GUID);
                // A name is treated as a green MSI unless it contains "hotfix" or " kb" in any
                // case. For example, "Foo Hotfix 3" and "Foo KB123" are hotfixes, while "Foo" is
                // green.
                bool isGreenMSI = component.Name.ToLower().IndexOf("hotfix") == -1 && component.Name.ToLower().IndexOf(" kb") == -1;
                // A GGTemplate is a non-green entry whose GUID equals its ParentGUID, ignoring
                // case.
                bool isGGTemplate = !isGreenMSI && component.ParentGUID != null && component.GUID.ToLower() == component.ParentGUID.ToLower();
                string guid = GetComponentGUID(component, isGreenMSI, isGGTemplate, true);

                // Do not go for first if condition for project specific component, as they have no platform info.
                if (!IsComponentInPlatform(guid, component.Name))
                {
                    Logger.Debug("Skipping component (for all versions) " + component.Name);
                    // SkipInstall keys by GUID only, so this skip covers every version of the
                    // component.
                    SkipInstall(detectorTable, component);
                    continue;
                }

                //Special case for skip install on WinPCap
                if (component.Name == "RemoveWinPCap")
                {
                    string WinPCapEntry = detectorTable.GetParam("Uninstall", "{CB96883E-702E-486A-9547-63F2FF916067}");
                    Logger.Debug("WinPCap Entry in detector: " + WinPCapEntry);
                    if (string.IsNullOrEmpty(WinPCapEntry))
                    {
                        Logger.Debug("Skip component of WinPCap uninstall");
                        SkipInstall(detectorTable, component);
                    }
                }

                //For AdoptOpenJDK11, silent guid is not in Current branch
                if (component.Name == "OpenJDK")
                {
                    string adoptOpenJDK11version = GetAdoptOpenJDKVersion();
                    if (adoptOpenJDK11version != "")
                    {
                        Version currVersionOpenJDKVer = new Version(adoptOpenJDK11version);
                        Logger.Debug("Current AdoptOpenJDK11 Version: " + currVersionOpenJDKVer);
                        Version newVersionOpenJDKVer = new Version(component.Version);
                        Logger.Debug("Kit Content AdoptOpenJDK11 Version: " + newVersionOpenJDKVer);
                        // Skips only when the installed version is strictly higher than the kit
                        // version. Equal or lower falls through to the generic checks. For
                        // example, installed 11.0.20 against kit 11.0.18 gives a skip.
                        if (currVersionOpenJDKVer > newVersionOpenJDKVer)
                        {
                            Logger.Debug("Skipping OpenJDK11 component");
                            SkipInstall(detectorTable, component);
                            continue;
                        }
                    }
                }

                //For AdoptOpenJDK17, silent guid is not in Current branch
                if (component.Name == "OpenJDK17")
                {
                    string adoptOpenJDK17version = GetAdoptOpenJDKVersion("17");
                    if (adoptOpenJDK17version != "")
                    {
                        Version currVersionOpenJDKVer = new Version(adoptOpenJDK17version);
                        Logger.Debug("Current AdoptOpenJDK17 Version: " + currVersionOpenJDKVer);
                        Version newVersionOpenJDKVer = new Version(component.Version);
                        Logger.Debug("Kit Content AdoptOpenJDK17 Version: " + newVersionOpenJDKVer);
                        if (currVersionOpenJDKVer > newVersionOpenJDKVer)
                        {
                            Logger.Debug("Skipping OpenJDK17 component");
                            SkipInstall(detectorTable, component);
                            continue;
                        }
                    }
                }

                //For AdoptOpenJDK21, silent guid is not in Current branch
                if (component.Name == "OpenJDK21")
                {
                    string adoptOpenJDK21version = GetAdoptOpenJDKVersion("21");
                    if (adoptOpenJDK21version != "")
                    {
                        Version currVersionOpenJDKVer = new Version(adoptOpenJDK21version);
                        Logger.Debug("Current AdoptOpenJDK21 Version: " + currVersionOpenJDKVer);
                        Version newVersionOpenJDKVer = new Version(component.Version);
                        Logger.Debug("Kit Content AdoptOpenJDK21 Version: " + newVersionOpenJDKVer);
                        if (currVersionOpenJDKVer > newVersionOpenJDKVer)
                        {
                            Logger.Debug("Skipping OpenJDK21 component");
                            SkipInstall(detectorTable, component);
                            continue;
                        }
                    }
                }

                if (component.Name == "DotNet48")
                {
                    string dotNet48version = GetDotNet48Version();
                    //if net 4.8 is eq/greter 
                    int curDotNet48 = dotNet48version != "" ? Int32.Parse(dotNet48version) : 0;
                    if (curDotNet48 >= 528040)
                    {
                        Logger.Debug("Skipping DotNet48 component");
                        SkipInstall(detectorTable, component);
                        continue;
                    }
                }

                string currVersion, currFilePath;
                bool isKBInstalled = false;
                // For hotfixes the lookup uses ParentGUID (see GetComponentGUID), so "installed"
                // means the patched component is present.
                if (BundleUtils.IsComponentAlreadyInstalled(guid, out currVersion, out currFilePath, out isKBInstalled))
                {
                    Logger.Debug(string.Format("Component {0} is already installed. Version = {1}", component.Name, currVersion));
                    // Strips everything except digits and dots so System.Version can parse it. For
                    // example, "v9.0.1" becomes "9.0.1".
                    currVersion = Regex.Replace(currVersion, @"[^0-9.]+", "", RegexOptions.Compiled);
                    //with 900-420-030 we install 9.00.420.50 and then hotfix of component with version lower then 9.00.420.50 should be imported as already installed
                    Component currCmp = installedComponentsByThisSR.Find(o => string.Compare(o.GUID, component.GUID, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                                                                              string.Compare(o.Version, component.Version, StringComparison.InvariantCultureIgnoreCase) == 0);
                    Logger.Debug("Component Version: " + component.Version + " Installed Version: " + currVersion);
                    // Both conditions must hold: the package recorded this exact component
                    // version, and the machine reports that same version. Then the component is
                    // not listed in ComponentsNotInstalledBySR.
                    if (currCmp != null && string.Compare(component.Version, currVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        Logger.Debug(string.Format("component {0} is installed by current SR", currCmp.ToString()));
                        //Question : if this component is installed be current SR SKip component ????
                        //Answer! - yes
                        //reason: in service pack update SR 005 will update DB during upgrade process
                        //if we will not skip we will try to import the component to detections table what is not necessary
                        //because SR 005 already updated the DB
                    }
                    else
                    {
                        Logger.Debug(string.Format("Component {0} GUID {1} installed not by this SR", component.Name, component.GUID));
                        //item should be add to the list "components already installed by other SR" 
                        detectorTable.ChangeParam(SR_INSTALLED_SECTION, component.GUID, component.Name);
                    }

                    // System.Version treats "9.0" and "9.0.0" as different, with 9.0 lower, so
                    // version strings with a different number of parts are not equal here.
                    Version currVer = new Version(currVersion);
                    Version newVer = new Version(component.Version);

                    // A green MSI at any other installed version, higher or lower, is skipped for
                    // this version only. A green MSI at the same version passes all three checks
                    // and is recorded as to be installed.
                    if (isGreenMSI && currVer != newVer)
                    {
                        Logger.Debug("Skipping green component (already installed no matter version)");
                        SkipInstallEx(detectorTable, component);
                        continue;
                    }
                    // Example: installed 9.0.3 against a kit hotfix of 9.0.1 gives a skip.
                    // Installed 9.0.1 against 9.0.3 falls through to installation.
                    if (currVer > newVer)
                    {
                        Logger.Debug(string.Format("Hotfix {0} has smaller version {1} than installed one {2}", component.Name, component.Version, currVersion));
                        Logger.Debug("Skipping hotfix (already installed with higher version)");
                        SkipInstallEx(detectorTable, component);
                        continue;
                    }
                    // A same-version hotfix is skipped only when no KB is reported installed. With
                    // isKBInstalled true, it is recorded as to be installed.
                    if (currVer == newVer && !isKBInstalled && !isGreenMSI)
                    {
                        Logger.Debug("First hotfix is same version as green component so skip it");
                        Logger.Debug("Skipping hotfix (already installed with same version)");
                        SkipInstallEx(detectorTable, component);
                        continue;
                    }
                    Logger.Debug("Hotfix or green msi should be installed");
                }
                else
                {
                    Logger.Debug(string.Format("Component {0} is not installed", component.Name));
                    // A missing component is installed only when it is a green MSI or a
                    // GGTemplate. A plain hotfix whose parent is absent is skipped for this
                    // version.
                    if (isGreenMSI || isGGTemplate)
                    {
                        Logger.Debug(string.Format("Component {0} should be installed", component.Name));
                    }
                    else
                    {
                        Logger.Debug(string.Format("Hotfix {0} has no parent and should be skipped", component.Name));
                        SkipInstallEx(detectorTable, component);
                        continue;
                    }
                }

                // Components with an empty lookup GUID are never recorded, so the hotfix folders
                // cannot compare against them.
                if (guid != "")
                {
                    Logger.Debug(
                        "Add dictionary with GUID and version of component that is going to be installed in HFR part, " +
                        component.Name +
                        " " + guid + " " + component.Version);
                    // The first version recorded for a GUID in this pass wins. A later
                    // KitContent.xml entry with the same GUID does not replace it, but it is still
                    // added to the descriptive list.
                    if (!_dictCompToBeInstalled.ContainsKey(guid))
                        _dictCompToBeInstalled.Add(guid, component.Version);

                    _listCalcToBeInstalled.Add(component.Name + " | " + guid + " | " + component.Version);
                }
            }
            {
                bool isHFR = IsHFR();

                if (isHFR)
                {
                    _WFODeployExist = true; // if deploy exist in HFR for sure we will have WFO deploy, therefore we will 
                                            // like in the main SDK wait for WFO deploy from the SR side and show as installed
                }

                // Folders must run in this order. Each one overwrites _dictCompToBeInstalled and
                // may set _WFODeployExist, and the next folder relies on both.
                DetectShouldInstallHFDTFolder(detectorTable, "1");
                DetectShouldInstallHFDTFolder(detectorTable, "2");
                DetectShouldInstallHFDTFolder(detectorTable, "3");


                Logger.Debug("Components to be installed: " + _dictCompToBeInstalled.Count);
            }
            Logger.Debug("DetectShouldInstallHFR finished!");
        }

        /// <summary>
        /// Returns the name of a registry subkey starting with "11" under the JRE key, or "" if
        /// none is found. The Eclipse Adoptium path is tried first, then the AdoptOpenJDK path, and
        /// a zero handle means the key was not opened. Only subkey indexes 0 and 1 are examined,
        /// and enumeration stops early when RegEnumKeyEx reports no more entries or an error. Any
        /// exception is swallowed and yields "".
        /// </summary>
        private string GetAdoptOpenJDKVersion()
        {
            Logger.Debug("Start");
            UIntPtr registryKeyHandle = UIntPtr.Zero;
            try
            {
                Logger.Debug(@"Search OpenJDK version in SOFTWARE\Eclipse Adoptium\JRE");
                registryKeyHandle = RegistryHKey.GetRegistryKeyHandle(@"SOFTWARE\Eclipse Adoptium\JRE");
            }
            catch { }
            try
            {
                if (registryKeyHandle == UIntPtr.Zero)
                {
                    Logger.Debug(@"Try also search OpenJDK version in SOFTWARE\AdoptOpenJDK\JRE");
                    registryKeyHandle = RegistryHKey.GetRegistryKeyHandle(@"SOFTWARE\AdoptOpenJDK\JRE");
                }

                if (registryKeyHandle != UIntPtr.Zero)
                {
                    StringBuilder sbName = new StringBuilder();
                    uint cchName = 1024;

                    long lpftLastWriteTime;

                    for (uint i = 0; i < 2; ++i)
                    {
                        // The length is in/out, so it is reset to the buffer capacity before each
                        // call. Otherwise the previous name's length would cap the next read.
                        cchName = 1024;
                        sbName = new StringBuilder((int)cchName);
                        if (RegEnumKeyEx(registryKeyHandle, i, sbName, ref cchName, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out lpftLastWriteTime) != 0)
                            break;
                        if (sbName.ToString().StartsWith("11"))
                        {
                            Logger.Debug("OpenJDK11 version is " + sbName.ToString());
                            return sbName.ToString();
                        }
                    }
                }
            }
            catch { }
            Logger.Debug("End");
            return "";
        }

        /// <summary>
        /// Returns the first subkey name under the 64-bit view of HKLM\SOFTWARE\Eclipse
        /// Adoptium\JDK that starts with majorVer. For example, "17" matches a subkey named
        /// "17.0.9". If none matches, the key is absent, or an error occurs, it returns "". The
        /// caller parses the returned name with System.Version.
        /// </summary>
        private string GetAdoptOpenJDKVersion(string majorVer)
        {
            Logger.Debug("Start GetAdoptOpenJDKVersion - "+majorVer);
            try
            {
                UIntPtr registryKeyHandle = UIntPtr.Zero;

                Logger.Debug(@"Search OpenJDK version also in SOFTWARE\Eclipse Adoptium\JDK");

                string verName = string.Empty;
                // The Registry64 view reads the 64-bit hive even from a 32-bit process. The
                // Registry.LocalMachine calls elsewhere use the process's default view.
                RegistryKey rkBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey rk64 = rkBase.OpenSubKey(@"SOFTWARE\Eclipse Adoptium\JDK");
                rkBase.Close();
                if (rk64 != null)
                {
                    string[] vers = rk64.GetSubKeyNames();
                    // The subkey names are copied into an array before closing, so the loop below
                    // does not need the open key.
                    rk64.Close();
                    foreach (string ver in vers)
                    {
                        if (ver.StartsWith(majorVer))
                        {
                            Logger.Debug("OpenJDK version is " + ver);
                            return ver;
                        }
                    }
                }
            }
            catch { }
            Logger.Debug("End GetAdoptOpenJDKVersion");
            return "";
        }

        /// <summary>
        /// Returns the Release value under the NDP v4 Full registry key as a string, or "" when the
        /// key or value is missing or reading fails. The DotNet48 check in DetectShouldInstallHFR
        /// parses this value.
        /// </summary>
        private string GetDotNet48Version()
        {
            Logger.Debug("Start - GetDotNet48Version");
            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    if (ndpKey != null)
                    {
                        object releaseValue = ndpKey.GetValue("Release");
                        if (releaseValue != null)
                        {
                            string release = releaseValue.ToString();
                            Logger.Debug("Release=" + release);
                            return release;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error: " + e.ToString());
            }
            Logger.Debug("End - GetDotNet48Version");
            return "";
        }

        /// <summary>
        /// Processes one KitContent_N_Hotfixes.xml file. Each entry is keyed by its upper-cased
        /// ParentGUID and skipped if it is off-platform, not newer than a version chosen earlier,
        /// not newer than the installed version, tied to a missing "Text Categories Sync" parent,
        /// blocked by the tomcat flag, or superseded later in the same file. Survivors update
        /// _dictCompToBeInstalled and are counted. If none survive, including when the file is
        /// missing, the folder's surrounding steps are marked skipped, and the deploy step is
        /// handled per folder and kit type.
        /// </summary>
        private void DetectShouldInstallHFDTFolder(ExtractedParamsTableWrap detectorTable, string folderNumber)
        {
            int hotfixesToInstall = 0;

            //following code handle hotfixes so we load KitContent_x_Hotfixes for one folder each time
            string kitContentFileName = "KitContent_" + folderNumber + "_Hotfixes.xml";
            ComponentsInfo contentInfo = LoadKitContent(kitContentFileName);

            if (contentInfo != null)
            {
                for (int i = 0; i < contentInfo.Items.Length; i++)
                {
                    ComponentsInfoComponent component = contentInfo.Items[i];
                    Logger.Debug("Component of " + kitContentFileName + ", Name: " + component.Name + ", Version: " + component.Version + ", GUID: " + component.GUID);
                    bool isGGTemplate = (component.ParentGUID != null && component.GUID.ToLower() == component.ParentGUID.ToLower());
                    // Unlike the main pass, hotfix entries always use ParentGUID, even when the
                    // name looks like a green MSI.
                    string guid = (component.ParentGUID ?? "").ToUpper();

                    if (!IsComponentInPlatform(guid, component.Name))
                    {
                        Logger.Debug("Skipping HFDT component " + component.Name);
                        SkipInstall(detectorTable, component);
                    }
                    else
                    {
                        // Entries with an empty version are neither skipped nor counted, so they
                        // don't make the folder non-empty.
                        if (!string.IsNullOrEmpty(component.Version))
                        {
                            Version compVer = new Version(component.Version);
                            // The key uses the parsed Version's string form. For example, "{ABC}"
                            // with "9.0.1" gives "{ABC}-9.0.1".
                            string key = guid + "-" + compVer;
                            if (_dictCompVer.ContainsKey(key))
                            {
                                // The count is raised before any skip decision, so skipped entries
                                // also advance the index. A pair seen in folders 1 and 2 gets
                                // index 2 the second time.
                                _dictCompVer[key] += 1;
                            }
                            else
                            {
                                _dictCompVer.Add(key, 1);
                            }

                            //if component in hotfix folder folder1 and hotfix will install the component to higher version , skip this hotfix
                            if (_dictCompToBeInstalled.ContainsKey(guid))
                            {
                                Version prevInstallVer = new Version(_dictCompToBeInstalled[guid]);
                                if (compVer < prevInstallVer)
                                {
                                    Logger.Debug(string.Format("Skip HFDT Hotfix {0}, has smaller version {1} than one in HFR or previous hotfix folder {2}", component.Name, component.Version, prevInstallVer));
                                    SkipInstallEx(detectorTable, component);
                                    continue;
                                }
                                if (compVer == prevInstallVer)
                                {
                                    Logger.Debug(string.Format("Skip HFDT Hotfix {0}, has equal version {1} to one in HFR or previous hotfix folder with index {2}", component.Name, component.Version, _dictCompVer[key]));
                                    // Equal versions get an index-bearing skip key, so repeated
                                    // occurrences of the same GUID and version in different
                                    // folders stay distinguishable.
                                    SkipInstallGUIDVersionIndex(detectorTable, component, _dictCompVer[key]);
                                    continue;
                                }
                            }
                            else
                            {
                                Logger.Debug(string.Format("Before IsComponentAlreadyInstalled, parent guid: {0}", guid));
                                string currVersion, currFilePath;
                                bool isKBInstalled = false;
                                if (BundleUtils.IsComponentAlreadyInstalled(guid, out currVersion, out currFilePath,
                                    out isKBInstalled))
                                {
                                    Logger.Debug(string.Format("HFDT Component {0} is already installed. Version = {1}", component.Name, currVersion));

                                    Version instVer = new Version(currVersion);
                                    if (compVer < instVer)
                                    {
                                        Logger.Debug(string.Format("Skip HFDT Hotfix {0}, has smaller version {1} than installed one {2}", component.Name, component.Version, currVersion));
                                        SkipInstallEx(detectorTable, component);
                                        continue;
                                    }
                                    // An equal version never installs from here. It is skipped
                                    // when no KB is reported, and otherwise it just continues
                                    // without being counted.
                                    if (instVer == compVer)
                                    {
                                        Logger.Debug("Installed version equal to kit content version, isKBInstalled = " + isKBInstalled);
                                        if (!isKBInstalled)
                                        {
                                            Logger.Debug("Skipping HFDT hotfix (already installed with same version)");
                                            SkipInstallEx(detectorTable, component);
                                        }
                                        continue;
                                    }
                                }
                                else
                                {
                                    Logger.Debug(string.Format("Component {0} is not installed", component.Name));
                                    // A GGTemplate whose parent is absent goes on to install.
                                    // Other hotfixes without a parent also go on, except names
                                    // containing "Text Categories Sync".
                                    if (isGGTemplate)
                                    {
                                        Logger.Debug(string.Format("Component {0} should be installed", component.Name));
                                    }
                                    else
                                    {
                                        if (component.Name.IndexOf("Text Categories Sync") > -1)
                                        {
                                            Logger.Debug(string.Format("Hotfix {0} has no parent and should be skipped", component.Name));
                                            SkipInstallEx(detectorTable, component);
                                            continue;
                                        }
                                    }
                                }
                            }

                            // A tomcat-named hotfix is skipped while tomcat8.exe was found. It is
                            // not counted, so a folder holding only such hotfixes is treated as
                            // empty.
                            if (_isTomcat8Installed && component.Name.ToLower().IndexOf("tomcat") > -1)
                            {
                                Logger.Debug("Tomcat 10 was not installed, skipping " + component.Name);
                                SkipInstallEx(detectorTable, component);
                            }
                            else
                            {
                                //in the below code we check if there is another hotfix in the same folder that is will change the same component with higher version
                                bool otherHotfixInList = false;
                                // Looks ahead in the same file only. A later entry with the same
                                // parent GUID and a strictly higher version makes this one
                                // redundant. For example, entries at 9.0.1 and 9.0.3 keep only
                                // 9.0.3.
                                for (int j = i + 1; j < contentInfo.Items.Length; j++)
                                {
                                    ComponentsInfoComponent nextComponent = contentInfo.Items[j];
                                    bool isGGTemplateNext = (nextComponent.ParentGUID != null && nextComponent.GUID.ToLower() == nextComponent.ParentGUID.ToLower());
                                    // Passing isGreenMSI false makes GetComponentGUID return the
                                    // upper-cased ParentGUID, matching how guid was built above.
                                    string nextGuid = GetComponentGUID(nextComponent, false, isGGTemplateNext, false);
                                    if (guid == nextGuid && !string.IsNullOrEmpty(nextComponent.Version))
                                    {
                                        Version nextCompVer = new Version(nextComponent.Version);
                                        if (compVer < nextCompVer)
                                        {
                                            Logger.Debug(string.Format("Skip HFDT Hotfix {0} version {1}, other hotfix in list exists with higher version {2}", component.Name, compVer, nextCompVer));
                                            otherHotfixInList = true;
                                            SkipInstallEx(detectorTable, component);
                                            break;
                                        }
                                    }
                                }
                                if (otherHotfixInList) continue;

                                if (guid != "")
                                {
                                    // Overwrites any earlier version for this GUID, so the next
                                    // folder compares against the latest chosen version.
                                    AddDictCalcToBeInstalled(guid, component.Name, component.Version);
                                    hotfixesToInstall++;
                                }
                            }
                        }
                    }

                }
            }
            {
                // Zero means nothing will be installed from this folder, either because every
                // entry was skipped or because the file is missing.
                if (hotfixesToInstall == 0)
                {
                    //for big number of server in environment, we don't want to execute WFO deploy and queue is full
                    Logger.Debug("Nothing to install in folder " + folderNumber + ", hide non-relevant steps like WFODeploy and reboot");
                    detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_Pre Steps", "");
                    detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_Post Steps", "");
                    // In a security kit, an empty folder 2 keeps its reboot, service-manager and
                    // deploy steps and marks the deploy as present for folder 3.
                    if (IsSecurityKit() && folderNumber == "2")
                    {
                        _WFODeployExist = true;
                    }
                    else
                    {
                        detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_Reboot Server", "");
                        detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_Pre Service Manager", "");
                        detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_Post Service Manager", "");

                        // in return path that folder3 does not contain any hotfix to install, we want to execute WFODeploy anyway (except in the 3 case below)
                        // this is to handle the scenario where suppose we have some hotfix locally installed and we try to re-install it
                        if (folderNumber == "3" && !_WFODeployExist)
                        {
                            Logger.Debug("In folder 3, check latest WFODeploy log");
                            // IMPACT360DATADIR is expanded from the process environment. If it is
                            // undefined, the literal %...% text remains and the file is not found.
                            string path = Environment.ExpandEnvironmentVariables(@"%IMPACT360DATADIR%\Logs\Install\WFODeployHD.log");
                            if (File.Exists(path))
                            {
                                //Open the File
                                StreamReader sr = new StreamReader(path);

                                string line = sr.ReadToEnd();

                                //close the file
                                sr.Close();

                                if (line.IndexOf("WFO DEPLOYMENT SUCCESSFUL") > -1)
                                {
                                    Logger.Debug("Skip WFODeploy also in folder 3 (found WFO DEPLOYMENT SUCCESSFUL in log)");
                                    detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_WFODeploy", "");
                                }
                            }
                            else
                            {
                                Logger.Debug("Skip WFODeploy also in folder 3 (previous log was not found)");
                                detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_WFODeploy", "");
                            }
                        }
                        else
                        {
                            // Reached for empty folders 1 and 2, and for an empty folder 3 after a
                            // deploy was already marked present.
                            if (!IsSecurityKit() || folderNumber != "2")
                            {
                                Logger.Debug("Skip WFODeploy");
                                detectorTable.ChangeParam(SKIP_INSTALL, folderNumber + "_WFODeploy", "");
                            }
                        }
                    }

                }
                else
                {
                    // Any installable hotfix in this folder means a deploy will happen, which
                    // changes how an empty folder 3 is treated.
                    _WFODeployExist = true;
                }
            }
        }

        /// <summary>
        /// Records the version a hotfix folder will install for a GUID. Unlike the main pass, it
        /// replaces an existing entry, so the most recent folder's version wins.
        /// </summary>
        private void AddDictCalcToBeInstalled(string guid, string name, string ver)
        {
            Logger.Debug("Add dictionary with GUID and version of component that is going to be installed in previous parts, " + name + " " + guid + " " + ver);
            if (_dictCompToBeInstalled.ContainsKey(guid))
            {
                _dictCompToBeInstalled[guid] = ver;
            }
            else
            {
                _dictCompToBeInstalled.Add(guid, ver);
            }
        }

        /// <summary>
        /// Writes a version-specific skip. For example, GUID "{X}" with version "9.0.1" gives key
        /// "{X}-9.0.1", and an empty GUID with name "Foo" gives "Foo-9.0.1". The version string is
        /// used as written in the kit file.
        /// </summary>
        private void SkipInstallEx(ExtractedParamsTableWrap detectorTable, ComponentsInfoComponent component)
        {
            string cmpGUID = component.GUID;
            if (cmpGUID == "")
                cmpGUID = component.Name;
            detectorTable.ChangeParam(SKIP_INSTALL_GUID_VERSION, cmpGUID + "-" + component.Version, component.Name);
        }

        /// <summary>
        /// Writes a key such as "{X}-9.0.1-2", where the index comes from _dictCompVer. The raw
        /// GUID is used with no fallback to the name.
        /// </summary>
        private void SkipInstallGUIDVersionIndex(ExtractedParamsTableWrap detectorTable, ComponentsInfoComponent component, int index)
        {
            detectorTable.ChangeParam(SKIP_INSTALL_GUID_VERSION_INDEX, component.GUID + "-" + component.Version + "-" + index, component.Name);
        }


        /// <summary>
        /// Writes a version-independent skip keyed by GUID, or by Name when the GUID is empty. It
        /// also lists the component under ValidateComponentsNotInstalledBySR, which always uses the
        /// raw GUID as the key.
        /// </summary>
        private void SkipInstall(ExtractedParamsTableWrap detectorTable, ComponentsInfoComponent component)
        {
            string cmpGUID = component.GUID;
            if (cmpGUID == "")
                cmpGUID = component.Name;
            detectorTable.ChangeParam(SKIP_INSTALL, cmpGUID, component.Name);
            //in general user can install only hotfix, the client will decide what is relevant
            //therefor, if a green msi of old version exist in the list of components for hotfix, we should skip it
            detectorTable.ChangeParam("ValidateComponentsNotInstalledBySR", component.GUID, component.Name);
        }

        /// <summary>
        /// Reads a value from HKLM and returns its string form, or defaultValue when the key or the
        /// value is missing. Exceptions are not caught here. InsertInfoParametersIntoDetectionTable
        /// catches them, but GetPlatformName lets them reach ExpandDetector.
        /// </summary>
        private static string ExtractRegistryHelper(string key, string value, string defaultValue)
        {
            string valueToReturn = defaultValue;
            using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(key))
            {
                if (registry != null)
                {
                    object val = registry.GetValue(value);
                    if (val != null)
                    {
                        valueToReturn = val.ToString();
                    }
                    else
                    {
                        Logger.Info(String.Format(@"Coudn't find {0}\{1}", key, value));
                    }
                }
                else
                {
                    Logger.Info(String.Format(@"Coudn't find {0}", key));
                }
            }

            Logger.Info(
                String.Format(@"ExtractRegistryHelper from registry of {0}\{1} returned {2}", key, value,
                              valueToReturn));
            return valueToReturn;
        }

        /// <summary>
        /// Loads Installer\DB\LastDB.xml under the SR path and copies each property into both
        /// dictSRProperties and the SRPropertiesDB section. When a name repeats, the first value
        /// seen is kept. A missing file is only logged, and deserialization errors are not caught.
        /// </summary>
        private void ReadSRProperties(ExtractedParamsTableWrap detectorTable)
        {
            Logger.Debug("ReadSRProperties started...");
            string srPath = FileUtils.SR_Server_Readiness_Path();
            Logger.Debug("SR Server_Readiness Path = " + srPath);

            string dbContentBundlePath = Path.Combine(srPath, String.Format(@"Installer\DB\LastDB.xml"));
            if (File.Exists(dbContentBundlePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ComponentProperties));
                using (FileStream fs = new FileStream(dbContentBundlePath, FileMode.Open, FileAccess.Read))
                {
                    ComponentProperties componentProperties = (ComponentProperties)serializer.Deserialize(fs);
                    foreach (ComponentPropertiesComponentPropertiesTable component in componentProperties.Items)
                    {
                        if (!dictSRProperties.ContainsKey(component.PropertyName))
                        {
                            dictSRProperties[component.PropertyName] = component.PropertyValue;
                            detectorTable.ChangeParam(PROPERTIES_INSTALLED_SECTION, component.PropertyName, component.PropertyValue);
                        }
                    }
                }

                Logger.Debug(string.Format("LastDB has {0} properties", dictSRProperties.Count));
            }
            else
            {
                Logger.Debug("LastDB file not found!");
            }
        }

        /// <summary>
        /// Platform text from the install key, or "" when it is absent. With "",
        /// IsComponentInPlatform matches only when a Platforms list has an empty item, such as a
        /// trailing comma.
        /// </summary>
        private string GetPlatformName()
        {
            return ExtractRegistryHelper(@"SOFTWARE\Impact360\Install", "PlatformText", "");
        }

        /// <summary>
        /// Directory of the executing assembly. Every XML file this class reads by bare name
        /// (KitContent files, BrandingInfo.xml and ComponentsToPlatforms.xml) is expected in that
        /// directory.
        /// </summary>
        private string GetCurrentLocation()
        {
            string codeBase = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(codeBase);
        }
    }

}
