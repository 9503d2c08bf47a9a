/*
 * Validates, before a bundle installs, that it fits the product version and service pack level
 * already on the machine, and throws with a user-facing message when it does not. FinalChecking
 * resolves the bundle being installed from the Full Platform Name property. It returns early for
 * SP bundles, non-Install actions and repair mode. It then checks the computer name, the IMPACT360
 * directory variables, the major/minor version, the SP level against the bundle's TopOf, and the
 * installed bundle's version. The SP level and latest installed bundle come from DetectionsTable
 * sections when present and from the registry through BundleUtils otherwise. The two public
 * registry constants name the flag that HFRComponentsValidationPlugin reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rinst.Interfaces;
using Syravex.Impact360.HFR_Common;
using Syravex.Impact360.SRValidator.Common;
using Utils = Syravex.Impact360.SRValidator.Common.Utils;
using static Syravex.Impact360.HFR_Common.BundleUtils;
using static Syravex.Impact360.HFR_Common.BundleType;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    public class HFRValidationPlugin : IPlugin, IPluginNG
    {
        /// <summary>
        /// Registry key and value name of the deploy-tool flag, shared with
        /// HFRComponentsValidationPlugin.
        /// </summary>
        public const string REG_VALIDATION_PATH = @"SOFTWARE\Impact360\Install";
        public const string REG_VAL_VALIDATE_IN_DEPLOY_SECTION = "ValidateInDeployTool";
        /// <summary>
        /// DetectionsTable section holding the latest installed bundle's fields as key/value
        /// strings.
        /// </summary>
        private const string LATEST_BUNDLE_INSTALLED_SECTION = "LatestBundle";
        /// <summary>
        /// Sentinel GetSPVersion returns when DetectionsTable has no SP section, prompting the
        /// registry fallback.
        /// </summary>
        private const string NOT_VALID = "-1";
        private const string PLUGIN_NAME = "HFRValidationPlugin";
        private ComponentInfo m_ComponentInfo;
        /// <summary>
        /// Configuration values; FinalChecking reads RepairMode from them, so they must be set
        /// before it runs.
        /// </summary>
        private Dictionary<string, string> confKeysDict;
        private string m_componentName;
        private Dictionary<String, Dictionary<String, String>> m_detectionsTable;
        private string m_machineAddress;
        private Dictionary<string, Prerequisite> m_prerequisite;
        private Dictionary<string, Property> m_properties;
        private PropertiesWrapper PropertyWrapper;

        #region IPlugin Members

        public String ComponentName
        {
            set { m_componentName = value; }
            get { return m_componentName; }
        }

        public Dictionary<String, Dictionary<String, String>> DetectionsTable
        {
            set { m_detectionsTable = value; }
            get { return m_detectionsTable; }
        }


        public String MachineAddress
        {
            set { m_machineAddress = value; }
            get { return m_machineAddress; }
        }


        public Dictionary<String, Prerequisite> Prerequisite
        {
            set { m_prerequisite = value; }
            get { return m_prerequisite; }
        }

        public Dictionary<String, Property> Properties
        {
            set
            {
                m_properties = value;
                PropertyWrapper = new PropertiesWrapper(value);
            }
            get { return m_properties; }
        }

        #endregion

        #region IPluginNG Members

        public Dictionary<string, string> ConfigurationValues
        {
            set { confKeysDict = value; }
        }

        public ComponentInfo ComponentInfo
        {
            get { return m_ComponentInfo; }
            set { m_ComponentInfo = value; }
        }

        #endregion

        public void Loading()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Begining HFRValidationPlugin Group validation Loading. MachineAddress = " +
                                          MachineAddress);
        }

        public Boolean FinalChecking()
        {
            // Throws KeyNotFoundException when the property is missing. Its value names the bundle
            // that BundleUtils looks up.
            var fullPlatformName = Properties["Full Platform Name"].Value;
            Utils.WriteInfo(PLUGIN_NAME, $"Full Platform Name = {fullPlatformName}");

            var currentBundle = BundleUtils.GetCurrentBundleInfoByFile(fullPlatformName, PLUGIN_NAME);

            if (currentBundle == null)
            {
                throw new Exception("Failed to determine current installing bundle name!");
            }

            Utils.WriteInfo(PLUGIN_NAME, $"CurrentBundleInfo is: {currentBundle.ToString()}");

            // we recognise that there is SP and skipping all other validations
            if (BundleUtils.GetBundleType(currentBundle) == SP)
            {
                Utils.WriteInfo(PLUGIN_NAME,"Skip deploy tool code and other validations in service packs");
                return true;
            }

            // Only Install is validated; every other action passes.
            if (m_ComponentInfo.Action != Rinst.Interfaces.Action.Install) //Install
            {
                Utils.WriteInfo(PLUGIN_NAME,
                    $"Skiping validation for component: {ComponentName} on action = {m_ComponentInfo.Action}");
                return true;
            }

            // RepairMode is compared ignoring case, so "True" also skips validation. A missing key
            // means normal validation.
            if (confKeysDict.ContainsKey("RepairMode") &&
                String.Compare(confKeysDict["RepairMode"], "true", true) == 0)
            {
                Utils.WriteInfo(PLUGIN_NAME,
                    $"Skiping validation for component: {ComponentName} on RepairMode = true");
                return true;
            }

            // The forwarding listener is added only when no listener is registered, so repeated
            // calls add no duplicates and existing listeners are left alone.
            var componentListener = new HFRListener();
            if (Trace.Listeners.Count == 0)
            {
                Trace.Listeners.Add(componentListener);
            }

            Utils.WriteInfo(PLUGIN_NAME, "Begining HFRValidationPlugin validation FinalCheck.");

            var envInfoDict = DetectionsTable["Environment"];
            var computerName = envInfoDict["COMPUTERNAME"];
            // Checked before any version work; the Environment section and its COMPUTERNAME key
            // must exist or the lookups above throw.
            if (computerName.Contains("_"))
            {
                throw new Exception($"Underscore characters ( _ ) are not supported in the computer name!");
            }

            if (!IsV11Installed(computerName))
            {
                throw new Exception("The installation cannot proceed. No version of V11 is installed !");
            }

            // A DetectionsTable SP value takes precedence; the registry is read only when
            // GetSPVersion returns the -1 sentinel.
            var spValue = GetSPVersion();
            if (spValue == NOT_VALID)
            {
                Utils.WriteInfo(PLUGIN_NAME, $"Getting SP value from registry ");
                spValue = BundleUtils.GetSPNubmerFromReg(computerName);
            }
            Utils.WriteInfo(PLUGIN_NAME, $"SP version = " + spValue);

            var installedBundle = FindLatestInstalledBundle(computerName, currentBundle.Name);
            string majorVersion, minorVersion;
            // Fills the installed major and minor version strings, which are converted to integers
            // below.
            GetInstalledVersion(computerName, out majorVersion, out minorVersion);
            Utils.WriteInfo(PLUGIN_NAME, $"Currently installed version =  {majorVersion}.{minorVersion}");

            // Only the first two dot-separated parts are compared, and with fewer than two parts
            // this check is skipped. A non-numeric part makes Convert.ToInt32 throw.
            string[] installingBundleProductVersions = currentBundle.ProductVersion.Split('.');

            if (installingBundleProductVersions.Length >= 2)
            {
                var installingBundleMajorVersion = Convert.ToInt32(installingBundleProductVersions.GetValue(0));
                var installingBundleMinorVersion = Convert.ToInt32(installingBundleProductVersions.GetValue(1));

                Utils.WriteInfo(PLUGIN_NAME,
                    $"Installing version is {installingBundleMajorVersion}.{installingBundleMinorVersion}");

                // Fails when the installing major version is lower, or when the majors match and
                // the minors differ. With 15.2 installed, installing 15.3 or 14.9 throws, while
                // 16.0 passes whatever its minor.
                if (installingBundleMajorVersion < Convert.ToInt32(majorVersion) ||
                    (installingBundleMajorVersion == Convert.ToInt32(majorVersion) &&
                     installingBundleMinorVersion != Convert.ToInt32(minorVersion)))
                {
                    throw new Exception($"Product validation failure. The current installed version {majorVersion}.{minorVersion} is different than the version you attempt to install {installingBundleMajorVersion}.{installingBundleMinorVersion}.");
                }
            }

            // spValue must parse as an integer. An installed SP 3 against a bundle with TopOf 2
            // throws here.
            if (Convert.ToInt32(spValue) > currentBundle.TopOf)
            {
                throw new Exception(
                    $"{currentBundle.DisplayName} prerequisite validation failure. The current installed version is newer than the version you attempt to install.");
            }

            // Null only when the registry lookup found nothing. A LatestBundle section always
            // yields an object, so in that case this branch is skipped.
            if (installedBundle == null)
            {
                Utils.WriteInfo(PLUGIN_NAME,
                    $"Machine is clean, doesn't have any bundle installed.");
                // Because the check above already ensures spValue is at most TopOf, this fires
                // only for a lower SP: SP 2 with an HFR bundle whose TopOf is 3 throws. A non-HFR
                // bundle, or an SP equal to TopOf, returns true.
                if (currentBundle.TopOf > Convert.ToInt32(spValue) &&
                    String.Compare(currentBundle.BundleType, "HFR", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    throw new Exception(
                        $"{fullPlatformName} prerequisite validation failure. First, install Service Pack SP {currentBundle.TopOf} and then reinstall the platform.");
                }

                return true;
            }

            Utils.WriteInfo(PLUGIN_NAME, $"InstalledBundle is: {installedBundle.ToString()}");

            Utils.WriteInfo(PLUGIN_NAME,
                $"Main version validation, spValue={spValue}, currentBundle.TopOf={currentBundle.TopOf}, currentBundle.Version={currentBundle.Version}, installedBundle.Version={installedBundle.Version}, currentBundle.BundleType= {currentBundle.BundleType}, installedBundle.BundleType={installedBundle.BundleType}");

            // With a bundle already installed, the SP must equal TopOf exactly. Only a lower SP
            // can reach this throw, since a higher one failed above.
            if (Convert.ToInt32(spValue) != currentBundle.TopOf)
            {
                throw new Exception($"{currentBundle.DisplayName} prerequisite validation failure. The current installed version is different to the version you attempt to install.");
            }

            var currentBundleIsHfr = String.Compare(currentBundle.BundleType, "HFR", StringComparison.InvariantCultureIgnoreCase) == 0;
            var lastInstalledBundleIsHfr = String.Compare(installedBundle.BundleType, "HFR", StringComparison.InvariantCultureIgnoreCase) == 0;
            // Status is compared ordinally and case-sensitively. A bundle still marked Installing
            // bypasses both version checks below.
            var isInstalling = installedBundle.Status == "Installing";
            
            Utils.WriteInfo(PLUGIN_NAME, "Main version validation, isInstalling=" + isInstalling);

            // Versions are compared only when both bundles are HFR or both are not; a mixed pair
            // skips straight to returning true.
            if (currentBundleIsHfr == lastInstalledBundleIsHfr)
            {
                // Reinstalling the same version only warns and then returns true. The message box
                // appears only when the host process is Rinst.exe and blocks until OK is clicked.
                if (currentBundle.Version == installedBundle.Version && !isInstalling)
                {
                    Utils.WriteWarn(PLUGIN_NAME, $"{currentBundle.DisplayName} - The current installed HFR version is already installed.");
                    if (AppDomain.CurrentDomain.FriendlyName == "Rinst.exe")
                    {
                        MessageBox.Show(
                            "The HFR version " + currentBundle.Version + " you attempt to install is already installed. If you want to install standalone KBs on top of the HFR (combined installation), click OK to continue installing the standalone KBs."
                            , @"HFR Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // A lower version aborts only inside Rinst.exe; in any other host it is logged as
                // a warning and validation passes.
                if (currentBundle.Version < installedBundle.Version && !isInstalling)
                {
                    Utils.WriteWarn(PLUGIN_NAME, $"The HFR version {currentBundle.Version} you attempt to install is lower than the installed HFR version {installedBundle.Version}. Installation is aborted.");
                    if (AppDomain.CurrentDomain.FriendlyName == "Rinst.exe")
                    {
                        throw new Exception($"The HFR version {currentBundle.Version} you attempt to install is lower than the installed HFR version {installedBundle.Version}. Installation is aborted.");
                    }
                }
            }
            

            return true;
        }

        /// <summary>
        /// Returns the named Environment value, or an empty string when the key is absent. A
        /// missing Environment section throws KeyNotFoundException.
        /// </summary>
        private string GetEnvProperty(string property)
        {
            var envInfoDict = DetectionsTable["Environment"];
            if (envInfoDict.ContainsKey(property))
            {
                return envInfoDict[property];
            }
            return "";
        }

        /// <summary>
        /// Reads SP from InfoParametersSection and returns the -1 sentinel when that section is
        /// absent. A section present without an SP key throws KeyNotFoundException.
        /// </summary>
        private string GetSPVersion()
        {
            var spValue = NOT_VALID;
            if (DetectionsTable.ContainsKey("InfoParametersSection"))
            {
                var infoInstallerDict = DetectionsTable["InfoParametersSection"];
                spValue = infoInstallerDict["SP"];
            }

            return spValue;
        }

        /// <summary>
        /// Builds the latest installed bundle from the LatestBundle section when present. Otherwise
        /// it asks BundleUtils for the last bundle installed for this platform on the computer,
        /// which may be null.
        /// </summary>
        private BundleItem FindLatestInstalledBundle(string computerName, string bundle)
        {
            BundleItem installedBundle = null;

            if (DetectionsTable.ContainsKey(LATEST_BUNDLE_INSTALLED_SECTION))
            {
                Utils.WriteInfo(PLUGIN_NAME, "Going to take Latest Bundle from current.xml");
                installedBundle = new BundleItem();

                var bundleMetadata = DetectionsTable[LATEST_BUNDLE_INSTALLED_SECTION];
                foreach (var bundleKey in bundleMetadata.Keys)
                {
                    // The Type key maps to BundleType ignoring case. Every other key must match a
                    // BundleItem property name exactly, since GetProperty is case-sensitive by
                    // default.
                    if (String.Compare(bundleKey, "Type", true) == 0)
                    {
                        installedBundle.BundleType = bundleMetadata[bundleKey];
                    }
                    else
                    {
                        try
                        {
                            // Each value is converted to the property's type. An unknown key (null
                            // property) or an unconvertible value is logged and skipped, leaving
                            // that property at its default, so one bad key does not stop the rest.
                            var prop = installedBundle.GetType().GetProperty(bundleKey);
                            prop.SetValue(installedBundle,
                                Convert.ChangeType(bundleMetadata[bundleKey], prop.PropertyType),
                                null);
                        }
                        catch (Exception ex)
                        {
                            Utils.WriteError(PLUGIN_NAME,$"Failed to set property {bundleKey} , error = {ex.ToString()}");
                        }
                    }
                }
            } 
            else
            {
                Utils.WriteInfo(PLUGIN_NAME, "Going to take Latest Bundle from Registry - Common");
                installedBundle = BundleUtils.FindLastInstalledBundleByPlatform(computerName, bundle);
            }

            return installedBundle;
        }

        /// <summary>
        /// True only when both IMPACT360SOFTWAREDIR and IMPACT360DATADIR are keys in the
        /// Environment section. Any exception, such as a missing section, is logged and yields
        /// false.
        /// </summary>
        private bool IsV11Installed(string computerName)
        {
            Utils.WriteInfo(PLUGIN_NAME, "Started IsV11Installed");
            try
            {
                var envInfoDict = DetectionsTable["Environment"];
                if (!envInfoDict.ContainsKey("IMPACT360SOFTWAREDIR") || !envInfoDict.ContainsKey("IMPACT360DATADIR"))
                {
                    Utils.WriteInfo(PLUGIN_NAME, "IMPACT360SOFTWAREDIR & IMPACT360DATADIR exist");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Utils.WriteError(PLUGIN_NAME, $"Exeption during IsV11Installed: {ex.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Forwards Trace output into the plugin log with a TRACE: prefix. Write and WriteLine log
        /// the same way, so partial writes appear as separate entries.
        /// </summary>
        internal class HFRListener : TraceListener
        {
            public override void Write(string s)
            {
                Utils.WriteInfo(PLUGIN_NAME, "TRACE:" + s);
            }

            public override void WriteLine(string message)
            {
                Utils.WriteInfo(PLUGIN_NAME, "TRACE:" + message);
            }
        }
    }
}
