/*
 * Implements a validation plugin whose final check decides whether a bundle may be installed on
 * this machine. It reads its facts from DetectionsTable, a set of named sections of string pairs
 * that must be assigned before FinalChecking runs. FinalChecking first requires a bundle
 * description from BundleUtils and both Impact360 directory variables in the Environment section.
 * For non-PAT bundles it then compares the bundle's version with the installed one. If
 * DeployToolPrerequisite.xml exists in the working directory, it also checks a prerequisite
 * application, a minimum package revision and any number of component minimum versions against the
 * Applications section. Failures throw, except under a domain named Rinst.exe, where prerequisite
 * failures only show a message box and checking goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rinst.Interfaces;
using Syravex.Impact360.HFR_Common;
using Syravex.Impact360.SRValidator.Common;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    /// <summary>
    /// Of the properties, the checks read only DetectionsTable, and MachineAddress is only logged.
    /// </summary>
    public class DeployToolPlugin : IPlugin, IPluginNG
    {
        private Dictionary<string, Prerequisite> m_prerequisite;
        private Dictionary<string, string> confKeysDict;
        private string m_componentName;

        public string ComponentName
        {
            get { return m_componentName; }
            set { m_componentName = value; }
        }

        /// <summary>
        /// Detection results keyed by section, then by entry name. The checks read
        /// InfoParametersSection, Environment and Applications. Applications maps an application
        /// GUID to a version string that System.Version must be able to parse.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_detectionsTable;
        public Dictionary<string, Dictionary<string, string>> DetectionsTable
        {
            get { return m_detectionsTable; }
            set { m_detectionsTable = value; }
        }

        private string m_machineAddress;
        public string MachineAddress
        {
            get { return m_machineAddress; }
            set { m_machineAddress = value; }
        }

        public Dictionary<string, Prerequisite> Prerequisite
        {
            get { return m_prerequisite; }
            set { m_prerequisite = value; }
        }

        private Dictionary<string, Property> m_properties;
        public Dictionary<string, Property> Properties
        {
            get { return m_properties; }
            // Each assignment builds a fresh PropertiesWrapper over the new dictionary, so the
            // wrapper never keeps pointing at a replaced one.
            set
            {
                m_properties = value;
                PropertyWrapper = new PropertiesWrapper(value);
            }
        }

        public Dictionary<string, string> ConfigurationValues
        {
            set { confKeysDict = value; }
        }

        public ComponentInfo ComponentInfo
        {
            get { return m_ComponentInfo; }
            set { m_ComponentInfo = value; }
        }

        private PropertiesWrapper PropertyWrapper;
        public const string REG_VALIDATION_PATH = @"SOFTWARE\Impact360\Install";
        private ComponentInfo m_ComponentInfo;

        private const string PLUGIN_NAME = "DeployToolPlugin";
        private const string LATEST_BUNDLE_INSTALLED_SECTION = "LatestBundle";
        private const string NOT_VALID = "-1";

        /// <summary>
        /// Only logs and prepares no state, so FinalChecking does not rely on it having run.
        /// </summary>
        public void Loading()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Begining DeployToolPlugin Group validation Loading. MachineAddress = " + MachineAddress);
        }

        public bool FinalChecking()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Begining DeployToolPlugin validation FinalCheck.");

            // Indexing throws KeyNotFoundException if the section or the entry is missing, which
            // ends the check before anything else runs.
            var platform = DetectionsTable["InfoParametersSection"]["PlatformText"];
            Utils.WriteInfo(PLUGIN_NAME, "Platform is " + platform);
            BundleItem CurrentBundleInfo = BundleUtils.GetBundleInfoFile();
            if (CurrentBundleInfo == null)
            {
                throw new Exception("Failed to get bundle file!");
            }

            Utils.WriteInfo(PLUGIN_NAME, string.Format("CurrentBundleInfo is: {0}", CurrentBundleInfo.ToString()));

            var computerName = DetectionsTable["Environment"]["COMPUTERNAME"];

            // A missing Environment section or either directory variable makes this false, so the
            // check fails here even for a PAT bundle.
            if (!IsV11Installed(computerName))
            {
                throw new Exception(string.Format("The installation cannot proceed. No version is installed!"));
            }

            Utils.WriteInfo(PLUGIN_NAME, "IsV11Installed returned true");

            // PAT bundles skip every remaining check and go straight to returning true.
            if (CurrentBundleInfo.BundleType != BundleType.PAT.ToString())
            {
                string majorVersion;
                string minorVersion;
                // The installed version comes back as two strings, and an empty or null major
                // disables the comparison below.
                BundleUtils.GetInstalledVersion(computerName, out majorVersion, out minorVersion);

                Utils.WriteInfo(PLUGIN_NAME, string.Format("Currently installed version =  {0}.{1}", majorVersion, minorVersion));

                // Only the first two dot-separated parts of the bundle's ProductVersion are used,
                // and Convert.ToInt32 throws FormatException on a non-numeric part. A version with
                // fewer than two parts skips the comparison entirely.
                string[] versions = CurrentBundleInfo.ProductVersion.Split('.');
                if (versions.Length >= 2)
                {
                    var major = Convert.ToInt32(versions.GetValue(0));
                    var minor = Convert.ToInt32(versions.GetValue(1));

                    Utils.WriteInfo(PLUGIN_NAME, string.Format("Installed version is {0}.{1}", major, minor));

                    if (!string.IsNullOrEmpty(majorVersion))
                    {
                        // A bundle that is older in major, or equal in major but different in
                        // minor, is rejected. With 15.2 installed, bundles 15.3 and 14.9 throw,
                        // while 16.0 passes.
                        if (major < Convert.ToInt32(majorVersion) ||
                            (major == Convert.ToInt32(majorVersion) && minor != Convert.ToInt32(minorVersion)))
                        {
                            throw new Exception(string.Format("Product validation failure. The current installed version {0}.{1} is different than the version you attempt to install {2}.{3}.",
                                                              majorVersion, minorVersion, major, minor));
                        }
                    }
                }
                // A relative path, so it resolves against the process's current directory. When
                // the file is absent, all three prerequisite checks below are skipped.
                var prereqFile = "DeployToolPrerequisite.xml";
                if (File.Exists(prereqFile))
                {
                    Utils.WriteInfo(PLUGIN_NAME, prereqFile + " exists");
                    var xmlDoc = new System.Xml.XmlDocument();
                    // With no resolver, the loader does not fetch external DTDs or entities
                    // referenced by the file.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(prereqFile);
                    {
                        var nodeName = xmlDoc.SelectSingleNode("/Prerequisite/V15.2/Name");
                        var nodeGuid = xmlDoc.SelectSingleNode("/Prerequisite/V15.2/Guid");
                        var nodeVersion = xmlDoc.SelectSingleNode("/Prerequisite/V15.2/MinVersion");
                        var nodeMsg = xmlDoc.SelectSingleNode("/Prerequisite/V15.2/Msg");
                        // This check runs only if a Guid node exists. Name and MinVersion must
                        // then exist too, and MinVersion must parse, or reading them throws.
                        if (nodeGuid != null)
                        {
                            var name = nodeName.InnerText;
                            var guid = nodeGuid.InnerText;
                            var version = Version.Parse(nodeVersion.InnerText);

                            Utils.WriteInfo(PLUGIN_NAME, string.Format("Platform should have {0} installed, with min version of {1}", guid, version));

                            Version currVerison = null;
                            // A GUID missing from Applications leaves currVerison null, which
                            // counts as a failure.
                            if (DetectionsTable["Applications"].ContainsKey(guid)) currVerison = new Version(DetectionsTable["Applications"][guid]);
                            // Otherwise the check fails when the required version is higher, e.g.
                            // required 4.8 against installed 4.7.2.
                            if (currVerison == null || (currVerison != null && version > currVerison))
                            {
                                var msg = string.Format("The installed {0} does not meet the minimum requirement. Install {1} or later version.", name, version);
                                // A Msg node, when present, replaces the generated text.
                                if (nodeMsg != null)
                                    msg = nodeMsg.InnerText;

                                // Under Rinst.exe the failure is only shown and execution
                                // continues, so the method can still return true. Any other host
                                // gets an exception.
                                if (AppDomain.CurrentDomain.FriendlyName == "Rinst.exe")
                                {
                                    MessageBox.Show(msg, "Validation");
                                }
                                else
                                {
                                    throw new Exception(msg);
                                }
                            }

                        }

                    }

                    var minPkgNode = xmlDoc.SelectSingleNode("/Prerequisite/V15.2/MinWFOPackage");
                    if (minPkgNode == null)
                    {
                        Utils.WriteInfo(PLUGIN_NAME, "No minimum WFO Package is set to validate");
                    }
                    else
                    {
                        // A substring test against the comma-separated list, so the check runs
                        // when the platform text appears anywhere in it, such as Data Center.
                        if ("Consolidated,Data Center,Application".IndexOf(platform) > -1)
                        {
                            Utils.WriteInfo(PLUGIN_NAME, "Platform should have WFO, checking min requirements");
                            Version currVerison = null;
                            int currPkg = 0;

                            if (DetectionsTable["Applications"].ContainsKey("{74644413-F2E5-4077-9FE9-23CF3A261592}"))
                            {
                                currVerison = new Version(DetectionsTable["Applications"]["{74644413-F2E5-4077-9FE9-23CF3A261592}"]);
                                currPkg = currVerison.Revision;
                            }
                            var curWfoVersion = CurrentBundleInfo.ProductVersion;

                            Utils.WriteInfo(PLUGIN_NAME, "Current version: " + curWfoVersion);

                            // MinWFOPackage must be an integer, or this throws.
                            var wfoPkg = Convert.ToInt32(minPkgNode.InnerText);

                            Utils.WriteInfo(PLUGIN_NAME, "Required minimum WFO version: " + wfoPkg.ToString());
                            Utils.WriteInfo(PLUGIN_NAME, "Current installed WFO version: " + currPkg.ToString());

                            // If the application is absent, this check is skipped. With
                            // MinWFOPackage 9 and revision 7 it fails, and the message joins WFO,
                            // ProductVersion, FP0_0 and 9, such as WFO15.2FP0_09.
                            if (currVerison != null && wfoPkg > currPkg)
                            {

                                if (AppDomain.CurrentDomain.FriendlyName == "Rinst.exe")
                                {
                                    MessageBox.Show("The installed WFO Package does not meet the minimum requirement. Install WFO Package WFO" + curWfoVersion + "FP0_0" + wfoPkg.ToString() + " or later version.", "Validation");
                                }
                                else
                                {
                                    throw new Exception("The installed WFO Package does not meet the minimum requirement. Install WFO Package WFO" + curWfoVersion + "FP0_0" + wfoPkg.ToString() + " or later version.");
                                }
                            }
                        }
                    }


                    // Every MinKBVersion node is checked independently. Each needs Name, GUID and
                    // Version children, or reading it throws NullReferenceException.
                    var kbRequirements = xmlDoc.SelectNodes("/Prerequisite/V15.2/MinKBVersion");
                    foreach (System.Xml.XmlNode kbReuqirement in kbRequirements)
                    {
                        var kbName = kbReuqirement.SelectSingleNode("Name").InnerText;
                        var kbGuid = kbReuqirement.SelectSingleNode("GUID").InnerText;
                        var kbVersion = new Version(kbReuqirement.SelectSingleNode("Version").InnerText);

                        Utils.WriteInfo(PLUGIN_NAME, "Check component " + kbName + " with GUID " + kbGuid + " for minimum version " + kbVersion?.ToString());

                        // Components not present in Applications are not required, unlike the
                        // prerequisite above, where absence fails.
                        if (DetectionsTable["Applications"].ContainsKey(kbGuid))
                        {
                            Version currVerison = new Version(DetectionsTable["Applications"][kbGuid]);
                            Utils.WriteInfo(PLUGIN_NAME, "Current version of component is " + currVerison?.ToString());
                            // Versions are compared part by part, so 2.10 is newer than 2.9. A
                            // failure behaves like the others: a message under Rinst.exe and an
                            // exception elsewhere.
                            if (currVerison < kbVersion)
                            {
                                if (AppDomain.CurrentDomain.FriendlyName == "Rinst.exe")
                                {
                                    MessageBox.Show(string.Format("The installed {0} KB does not meet the minimum requirement. Install version {1} or higher.", kbName, kbVersion), "Validation");
                                }
                                else
                                {
                                    throw new Exception(string.Format("The installed {0} KB does not meet the minimum requirement. Install version {1} or higher.", kbName, kbVersion));
                                }
                            }
                        }
                    }
                }
            }

            // Reached when every check passed, when the bundle is PAT, or when failures were only
            // shown as message boxes.
            return true;
        }

        private BundleItem FindLatestInstalledBundle(string computerName, string bundle)
        {
            BundleItem installedBundleInfo = null;
            if (DetectionsTable.ContainsKey(LATEST_BUNDLE_INSTALLED_SECTION))
            {
                Utils.WriteInfo(PLUGIN_NAME, "Going to take Latest Bundle from current.xml");
                installedBundleInfo = new BundleItem();
                var bundleContent = DetectionsTable[LATEST_BUNDLE_INSTALLED_SECTION];
                foreach (var prop in bundleContent.Keys)
                {
                    if (string.Compare(prop, "Type", true) == 0)
                    {
                        installedBundleInfo.BundleType = bundleContent[prop];
                    }
                    else
                    {
                        try
                        {
                            PropertyInfo propInfo = installedBundleInfo.GetType().GetProperty(prop);
                            propInfo.SetValue(installedBundleInfo, Convert.ChangeType(bundleContent[prop], propInfo.PropertyType), null);
                        }
                        catch(Exception ex)
                        {
                            Utils.WriteError(PLUGIN_NAME, string.Format("Failed to set property {0} , error = {1}", prop, ex.ToString()));
                        }
                    }
                }
            }
            else
            {
                Utils.WriteInfo(PLUGIN_NAME, "Going to take Latest Bundle from Registry - Common");
                // Backup - from registry.
                installedBundleInfo = BundleUtils.FindLastInstalledBundleByPlatform(computerName, bundle);
            }

            return installedBundleInfo;
        }

        private bool IsV11Installed(string computerName)
        {
            Utils.WriteInfo(PLUGIN_NAME, "Started IsV11Installed");

            // Any exception, including a missing Environment section, is logged and turned into
            // false, which FinalChecking reports as no version installed.
            try
            {
                var envSection = DetectionsTable["Environment"];

                // Both the software and the data directories are required.
                if ( !envSection.ContainsKey("IMPACT360SOFTWAREDIR") || !envSection.ContainsKey("IMPACT360DATADIR"))
                {
                    Utils.WriteInfo(PLUGIN_NAME, "IMPACT360SOFTWAREDIR & IMPACT360DATADIR exist");
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Utils.WriteError(PLUGIN_NAME, string.Format("Exeption during IsV11Installed: {0}", ex.ToString()));
                return false;
            }
        }
    }
}
