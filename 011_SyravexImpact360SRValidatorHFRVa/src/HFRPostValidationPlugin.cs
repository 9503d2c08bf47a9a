/*
 * Sets reboot-related flags on ComponentInfo for two service-manager components; Loading only
 * logs. FinalChecking matches ComponentName ignoring case. For Post Service Manager it sets
 * Restart to true on Install and to false on any other action. For Pre Service Manager it sets
 * RestartOnRemove to true on Uninstall. Other components pass through unchanged, and FinalChecking
 * returns true in every case, so this plugin never fails a validation.
 */
using System;
using System.Collections.Generic;
using Rinst.Interfaces;
using Syravex.Impact360.SRValidator.Common;
using Utils = Syravex.Impact360.SRValidator.Common.Utils;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    public class HFRPostValidationPlugin : IPlugin, IPluginNG
    {
        private const string PLUGIN_NAME = "HFRPostValidationPlugin";
        /// <summary>
        /// Component state read and changed by FinalChecking. Its first log line dereferences it,
        /// so ComponentInfo must be set before FinalChecking runs.
        /// </summary>
        private ComponentInfo m_ComponentInfo;
        private Dictionary<string, string> confKeysDict;
        private string m_componentName;
        private Dictionary<String, Dictionary<String, String>> m_detectionsTable;
        private string m_machineAddress;
        private Dictionary<string, Prerequisite> m_prerequisite;
        private Dictionary<string, Property> m_properties;
        private const string PRE_SERVICE_MANAGER = "Pre Service Manager";
        private const string POST_SERVICE_MANAGER = "Post Service Manager";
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

        /// <summary>
        /// Assigning Properties also builds a new PropertyWrapper over the same dictionary.
        /// </summary>
        public Dictionary<String, Property> Properties
        {
            set
            {
                m_properties = value;
                PropertyWrapper = new PropertiesWrapper(value);
            }
            get { return m_properties; }
        }

        public void Loading()
        {
            Utils.WriteInfo(PLUGIN_NAME, "Begining HFRPostValidationPlugin validation Loading.");
            Utils.WriteInfo(PLUGIN_NAME, "Component Name = " + ComponentName);

            Utils.WriteInfo(PLUGIN_NAME, "HFRPostValidationPlugin Group validation Loading completed.");
        }

        public bool FinalChecking()
        {
            Utils.WriteInfo(PLUGIN_NAME, $"Starting  FinalChecking for component name = {ComponentName}, Action = {m_ComponentInfo.Action}");
            // Restart is assigned on both branches, so any earlier value is overwritten: true for
            // Install, false for Uninstall or any other action.
            if (String.Compare(ComponentName, POST_SERVICE_MANAGER, StringComparison.InvariantCultureIgnoreCase) == 0)
            {

                if (m_ComponentInfo.Action == Rinst.Interfaces.Action.Install)
                {
                    Utils.WriteInfo(PLUGIN_NAME, $"Assign reboot on install to the component = {ComponentName}");
                    m_ComponentInfo.Restart = true;
                }
                else
                {
                    m_ComponentInfo.Restart = false;
                }

            }

            // RestartOnRemove is only raised here and never cleared in this class, so a value set
            // before this call survives any action other than Uninstall.
            if (String.Compare(ComponentName, PRE_SERVICE_MANAGER, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (m_ComponentInfo.Action == Rinst.Interfaces.Action.Uninstall)
                {
                    Utils.WriteInfo(PLUGIN_NAME, $"Assign reboot on remove to the component = {ComponentName}");
                    m_ComponentInfo.RestartOnRemove = true;
                }
            }
            return true;
        }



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
