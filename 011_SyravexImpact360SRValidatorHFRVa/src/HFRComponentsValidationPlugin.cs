/*
 * Clears a component's Removable flag while it loads, based on prerequisite data and a registry
 * flag shared between components. Loading first looks up the component's GUID among the
 * Prerequisite entries. It sets ComponentInfo.Removable to false when the registry value under
 * REG_VALIDATION_PATH reads True, or when that GUID appears as a key in the
 * ComponentsNotInstalledBySR detection section. Two named components then switch that registry
 * value on and off. The value is read before this call's own write, so a component's write only
 * affects components loaded after it. FinalChecking performs no check and returns true.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Rinst.Interfaces;
using Syravex.Impact360.SRValidator.Common;
using Syravex.Impact360.SRValidator.HFRValidationPlugin.LastDBMetaData;
using Utils = Syravex.Impact360.SRValidator.Common.Utils;
using static Syravex.Impact360.HFR_Common.BundleUtils;
using static Syravex.Impact360.HFR_Common.BundleType;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    public class HFRComponentsValidationPlugin : IPlugin, IPluginNG
    {
        private const string PLUGIN_NAME = "HFRComponentsValidationPlugin";
        /// <summary>
        /// Component state handed in through ComponentInfo. Loading reads Removable, Action and
        /// Restart for its first log line and may set Removable to false, so it must be assigned
        /// before Loading runs.
        /// </summary>
        private ComponentInfo m_ComponentInfo;
        /// <summary>
        /// Configuration key/values received through the write-only ConfigurationValues property.
        /// </summary>
        private Dictionary<string, string> confKeysDict;
        private string m_componentName;
        /// <summary>
        /// Detection sections by name, each a key/value map. Loading looks for the
        /// ComponentsNotInstalledBySR section, whose keys may be GUID strings.
        /// </summary>
        private Dictionary<String, Dictionary<String, String>> m_detectionsTable;
        private string m_machineAddress;
        /// <summary>
        /// Prerequisite entries keyed by name. RetrieveComponentGuid scans them by Section and
        /// DisplayName and takes the GUID from Name.
        /// </summary>
        private Dictionary<string, Prerequisite> m_prerequisite;
        private Dictionary<string, Property> m_properties;
        private const string HOTFIX_MANAGER_NAME_A = "Pre HF Manager";
        private const string HOTFIX_MANAGER_NAME_B = "Post HF Manager";
        private const string NON_KB_COMPONNETS = "Clean Installer Cache;Pre Steps;Post Steps;Reboot Server,Additional Hotfixes,Hotfix Deployment,Deploy Tool Hotfixes";
        private const string DEPLOY_TOOL_REBOOT = "Reboot Server";
        private PropertiesWrapper PropertyWrapper;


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
            // Assigning Properties also builds a new PropertyWrapper over the same dictionary, so
            // the two stay paired.
            set
            {
                m_properties = value;
                PropertyWrapper = new PropertiesWrapper(value);
            }
            get { return m_properties; }
        }

        public void Loading()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Begining HFRComponentsValidationPlugin validation Loading.");
            Utils.WriteInfo(PLUGIN_NAME, "Component Name = " + ComponentName);
            Utils.WriteInfo(PLUGIN_NAME, $"Removable = {m_ComponentInfo.Removable}, Action = {m_ComponentInfo.Action} Restart = {m_ComponentInfo.Restart}");
            // Stays null when the section is absent, and the condition before the match loop then
            // skips the GUID comparison.
            Dictionary<string, string> cleanserNonInstalled = null;
            if (DetectionsTable.ContainsKey("ComponentsNotInstalledBySR"))
            {
                cleanserNonInstalled = DetectionsTable["ComponentsNotInstalledBySR"];
            }
            // Guid.Empty means no prerequisite matched this component, and the match loop below is
            // skipped for it.
            var componentGuid = RetrieveComponentGuid();
            var hfrIndex = ComponentName.LastIndexOf('-');
            if (hfrIndex > -1)
            {
                var hfrName = ComponentName.Substring(hfrIndex + 1).Replace(" HotFix", "");
            }
            // Reads the shared deploy-tool flag, defaulting to "false" when unset. This read comes
            // before the writes at the end of the method, so this call sees the value left by
            // earlier Loading calls, not by its own.
            String strValidateInDeployToolSection = RegistryHelper.ExtractRegistryHelper($"{HFRValidationPlugin.REG_VALIDATION_PATH}",
                $"{HFRValidationPlugin.REG_VAL_VALIDATE_IN_DEPLOY_SECTION}", "false");
            Utils.WriteInfo(PLUGIN_NAME, $"strValidateInDeployToolSection- {strValidateInDeployToolSection}");
            // Case-insensitive, so "true" or "TRUE" also make the component not removable.
            if (String.Compare(strValidateInDeployToolSection, "True", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                m_ComponentInfo.Removable = false;
            }

            if (DetectionsTable.ContainsKey("ComponentsNotInstalledBySR") && cleanserNonInstalled != null && componentGuid != Guid.Empty)
            {
                foreach (var key in cleanserNonInstalled.Keys)
                {
                    // IsGuid guards the constructor so keys that are not GUIDs are skipped instead
                    // of throwing. The comparison is between Guid values, so a key written with
                    // braces or in another letter case still matches.
                    if (IsGuid(key) && new Guid(key) == componentGuid)
                    {
                        Utils.WriteInfo(PLUGIN_NAME, $"{ComponentName} {componentGuid} is not installed by SR, making it Removable=False");
                        // One matching key is enough to clear the flag, so the loop stops there.
                        m_ComponentInfo.Removable = false;
                        break;
                    }
                }
            }

            Utils.WriteInfo(PLUGIN_NAME, $"Starting FinalChecking for component name = {ComponentName}");
            // Post HF Manager turns the shared flag on, so components loaded after it get
            // Removable=false until 3_WFODeploy turns the flag off again.
            if (String.Compare(ComponentName, HOTFIX_MANAGER_NAME_B, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                RegistryHelper.PersistRegistryHelper($"{HFRValidationPlugin.REG_VALIDATION_PATH}",
                    $"{HFRValidationPlugin.REG_VAL_VALIDATE_IN_DEPLOY_SECTION}", "True");
                Utils.WriteInfo(PLUGIN_NAME, "Start Deploy Tool section marked as true");
            }

            if (String.Compare(ComponentName, "3_WFODeploy", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                RegistryHelper.PersistRegistryHelper($"{HFRValidationPlugin.REG_VALIDATION_PATH}",
                    $"{HFRValidationPlugin.REG_VAL_VALIDATE_IN_DEPLOY_SECTION}", "False");
                Utils.WriteInfo(PLUGIN_NAME, "not in Deploy Tool section marked as false");
            }

            Utils.WriteInfo(PLUGIN_NAME, "Finish HFRComponentsValidationPlugin validation Loading.");

        }

        /// <summary>
        /// Looks up the bundle for the given name through BundleUtils and reports whether its type
        /// is SP. A lookup that yields null throws instead of returning false.
        /// </summary>
        private static bool CheckIsSP(string bundleName)
        {
            var currentBundle = GetCurrentBundleInfoByFile(bundleName, PLUGIN_NAME);

            if (currentBundle == null)
            {
                throw new Exception("Failed to determine current installing bundle name!");
            }

            Utils.WriteInfo(PLUGIN_NAME, $"CurrentBundleInfo is: {currentBundle.ToString()}");

            return GetBundleType(currentBundle) == SP;
        }

        /// <summary>
        /// No final checks are made here; all of this plugin's work happens in Loading.
        /// </summary>
        public Boolean FinalChecking()
        {
            return true;
        }

        /// <summary>
        /// Tests whether a string parses as a Guid by calling the constructor. Only a
        /// FormatException turns into false; any other exception from the parse reaches the caller.
        /// </summary>
        private bool IsGuid(string guid)
        {
            try
            {
                Guid returnGuid = new Guid(guid.ToString());
            }
            catch (FormatException ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the DisplayName of the first prerequisite, in dictionary enumeration order,
        /// whose section is SkipInstall (ignoring case) and whose DisplayName ComponentName starts
        /// with. Otherwise it returns an empty string. For example, DisplayName "Pre Steps" matches
        /// ComponentName "Pre Steps - KB1", and an empty DisplayName matches any name.
        /// </summary>
        private String RetrieveComponentDisplayName()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Starting searching display name of the component:" + ComponentName);
            foreach (String key in Prerequisite.Keys)
            {
                String section = Prerequisite[key].Section;
                String displayName = Prerequisite[key].DisplayName;


                if (String.Compare("SkipInstall", section, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                    ComponentName.StartsWith(displayName))
                {
                    return Prerequisite[key].DisplayName;
                }
            }

            return "";
        }

        /// <summary>
        /// Finds the first prerequisite in the SkipInstall or ValidateComponentsNotInstalledBySR
        /// section (section compared ignoring case) whose DisplayName equals ComponentName exactly,
        /// case included. It parses that entry's Name as the component GUID and returns Guid.Empty
        /// when nothing matches. A matching entry whose Name is not a GUID makes the Guid
        /// constructor throw.
        /// </summary>
        private Guid RetrieveComponentGuid()
        {
            Utils.WriteInfo(PLUGIN_NAME, $"Starting searching guid of the component: {ComponentName}, Prerequisite.count: {Prerequisite.Count}");
            var retGuid = Guid.Empty;
            foreach (String key in Prerequisite.Keys)
            {
                var section = Prerequisite[key].Section;
                var displayName = Prerequisite[key].DisplayName;
                var guid = Prerequisite[key].Name;


                if ((String.Compare("SkipInstall", section, StringComparison.InvariantCultureIgnoreCase) == 0 ||
                     String.Compare("ValidateComponentsNotInstalledBySR", section,
                         StringComparison.InvariantCultureIgnoreCase) == 0) && ComponentName == displayName)
                {
                    retGuid = new Guid(guid);
                    break;
                }
            }

            Utils.WriteInfo(PLUGIN_NAME, "RetrieveComponentGuid finished. Guid is:" + retGuid);
            return retGuid;
        }

        /// <summary>
        /// Write-only; the host's configuration values are kept in confKeysDict.
        /// </summary>
        public Dictionary<string, string> ConfigurationValues
        {
            set { confKeysDict = value; }
        }

        #region IPluginNG Members

        public ComponentInfo ComponentInfo
        {
            get { return m_ComponentInfo; }
            set { m_ComponentInfo = value; }
        }

        #endregion
    }
}
