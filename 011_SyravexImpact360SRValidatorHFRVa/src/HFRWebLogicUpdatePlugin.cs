/*
 * Inspects the detected Oracle WebLogic version while the component loads, and only logs what it
 * finds. Loading reads the Applications detection section. When an Oracle WebLogic entry exists,
 * it logs the version string and tries to parse it as a System.Version, logging a note if parsing
 * fails. Nothing in ComponentInfo is changed, and FinalChecking always returns true, so this
 * plugin never affects whether installation proceeds.
 */
using System;
using System.Collections.Generic;
using Rinst.Interfaces;
using Syravex.Impact360.SRValidator.Common;
using Utils = Syravex.Impact360.SRValidator.Common.Utils;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    public class HFRWebLogicUpdatePlugin : IPlugin, IPluginNG
    {
        private const string PLUGIN_NAME = "HFRWebLogicUpdatePlugin";

        /// <summary>
        /// Set by the host through ComponentInfo; this plugin only stores and returns it.
        /// </summary>
        private ComponentInfo m_ComponentInfo;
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
            Utils.WriteInfo(PLUGIN_NAME, "Begining HFRWebLogicUpdatePlugin validation Loading.");
            
            // Throws KeyNotFoundException if DetectionsTable has no Applications section, so
            // DetectionsTable must be set before Loading.
            var appInfoDict = DetectionsTable["Applications"];
            if (appInfoDict.ContainsKey("Oracle WebLogic"))
            {
                Utils.WriteInfo(PLUGIN_NAME, "Oracle WebLogic installed");
                var webLogicVersion = appInfoDict["Oracle WebLogic"];
                Utils.WriteInfo(PLUGIN_NAME, "version  = " + webLogicVersion);

                try
                {
                    var jreVersion = new Version(webLogicVersion);
                }
                catch
                {
                    // Every parse failure, of any exception type, ends here and is only logged;
                    // Loading continues normally.
                    Utils.WriteInfo(PLUGIN_NAME, "Need to update component to install anywere");
                }
                
            }
            
            Utils.WriteInfo(PLUGIN_NAME, "HFRWebLogicUpdatePlugin validation Loading completed.");
        }

        public bool FinalChecking()
        {
            return true;
        }
    }
}
