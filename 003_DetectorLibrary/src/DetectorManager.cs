using System;
using System.Collections.Generic;
using System.Management;
using Detector.DataManagement;
using System.IO;
using SRCommon;

namespace DetectorLibrary
{
    /// <summary>
    /// The main class of Detector.
    /// </summary>
    public class DetectorManager
    {
        /// <summary>
        /// Predefined registry root handle for HKEY_LOCAL_MACHINE; unchecked keeps the high bit so
        /// the value becomes a negative int on 32-bit and sign-extends in the IntPtr.
        /// </summary>
        static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));

        WmiAccess wmiAccess;
        WMITableCache tableCache;
        /// <summary>
        /// Gets a value that specifies whether the user is connected to local or remote host, using the current credentials.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }

        public string DestSystemDir
        {
            get
            {
                return destSystemDir;
            }
        }

        /// <summary>
        /// Starts as the entry assembly folder, but InitDetectorManager overwrites it with the
        /// registry SystemRoot value, or with an empty string when that read fails.
        /// </summary>
        string destSystemDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        ExtractedParamsTableWrap paramsTable = new ExtractedParamsTableWrap();
        bool isConnected = false;
        List<ParamsExtractorBase> paramHandlers = new List<ParamsExtractorBase>();


        /// <summary>
        /// Default constructor. It constructs a new empty instance of the DetectorManager.
        /// </summary>
        public DetectorManager()
        {
            
        }

        /// <summary>
        /// It constructs an instance of the DetectorManager class with a specified ConnectionInfo
        /// that contains the credentials that are used to connect to local or remote host.
        /// </summary>
        /// <param name="info">Contains the credentials that are used to connect to local or remote host.</param>
        public DetectorManager(ConnectionInfo info)
        {
            // The parameterless constructor skips this, so IsConnected stays false and every
            // detection call returns null.
            wmiAccess = new WmiAccess(info);
            InitDetectorManager();
        }
        
        /// <summary>
        /// It constructs an instance of the DetectorManager class that provides access to
        /// two types of namespaces in the Microsoft WMI environment: REGISTRY and CIMV2.
        /// 
        /// The access is implemented with defined credentials.
        /// </summary>
        /// <param name="wmiAccess">Access to two types of namespaces in the Microsoft WMI environment:
        /// REGISTRY and CIMV2.</param>
        public DetectorManager(WmiAccess wmiAccess)
        {
            this.wmiAccess = wmiAccess;
            InitDetectorManager();
        }

        /// <summary>
        /// Initial 
        /// </summary>
        private void InitDetectorManager()
        {
            try
            {
                // Both the CIMV2 management scope and the registry scope must be connected;
                // otherwise IsConnected stays false and detection returns null.
                if (wmiAccess.IsManagementConnected && wmiAccess.IsRegScopeConnected)
                    isConnected = true;
                // If the connection check throws, tableCache stays null, yet the handlers are
                // still built below with that null cache.
                tableCache = new WMITableCache(wmiAccess);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot create connection", ex);
            }
            // Handlers are built even without a connection, so GetSingleSection can still search
            // them by name once connected.
            InitHandlers();
            Logger.Info("Detection has started");
            destSystemDir = GetDestSystemDir();
        }

        public string GetDestSystemDir()
        {
            try
            {
                // Any read failure, including a missing value, lands in the catch and yields an
                // empty string rather than an exception.
                return CommonUtils.GetRegValue(HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "SystemRoot", false).ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot read System Destination Directory from registry", ex);
                return string.Empty;
            }
        }

        private void InitHandlers()
        {
            Logger.Info("Init Detector Handlers");
            // The config value is a comma-separated list of handler names, and its order is the
            // order in which extraction runs.
            string loadOrder = GetValue<string>("DetectorHandlersLoadingOrder", "Applications,WindowsAdjustments,Hardware,Disk,WindowsComponents,Network,Services,Security");

            // applications should allways be first
            if (loadOrder.Contains("Applications"))
            {
                Logger.Debug(string.Format("Adding {0} handler", "Applications"));
                paramHandlers.Add(new DetectorHandlers.Applications(tableCache, wmiAccess));
            }

            // No trimming is done, so "Network, Security" yields " Security", which matches no
            // case and is silently skipped. Unknown names are logged but add nothing.
            string[] handlersList = loadOrder.Split(',');
            foreach (string handlerName in handlersList)
            {
                Logger.Debug(string.Format("Adding {0} handler", handlerName));
                switch (handlerName)
                {
                    case "Network":
                        paramHandlers.Add(new DetectorHandlers.Network(tableCache, wmiAccess));
                        break;
                    case "Security":
                        paramHandlers.Add(new DetectorHandlers.Security(tableCache, wmiAccess));
                        break;
                    case "WindowsAdjustments":
                        paramHandlers.Add(new DetectorHandlers.WindowsAdj(tableCache, wmiAccess));
                        break;
                    case "Hardware":
                        paramHandlers.Add(new DetectorHandlers.Hardware(tableCache, wmiAccess));
                        break;
                    case "Disk":
                        paramHandlers.Add(new DetectorHandlers.Disk(tableCache, wmiAccess));
                        break;
                    case "WindowsComponents":
                        paramHandlers.Add(new DetectorHandlers.WindowsComponents(tableCache, wmiAccess));
                        break;
                    case "Services":
                        paramHandlers.Add(new DetectorHandlers.Services(tableCache, wmiAccess));
                        break;
                }
            }

            Logger.Debug("End of detector handler init");
        }

        /// <summary>
        /// PerformFullDetection detects all sections.
        /// </summary>
        /// <returns>Detailed table of the computer data.</returns>
        public ExtractedParamsTableWrap PerformFullDetection(string fileName, string executionGUID)
        {
            Logger.Info("Start Full detection with executionGUID " + executionGUID);
            if (!IsConnected)
                return null;
            // Each handler catches its own failures inside HandlerDetector, so one failing section
            // does not stop the others.
            foreach (ParamsExtractorBase handler in paramHandlers)
            {
                Logger.Info("Running " + handler.ToString() + " extractor");
                HandlerDetector detectorWorker = new HandlerDetector();
                detectorWorker.extractor = handler;
                detectorWorker.paramsTable = paramsTable;
                detectorWorker.PerformHandlerDetection();
            }

            // Plug-ins run after the built-in handlers, so they can see and extend everything
            // already detected.
            paramsTable = LoadDetectorsDll(paramsTable);
            // The execution GUID is inserted last, after the plug-ins, so a plug-in cannot supply
            // it.
            paramsTable.InsertParam("ExecutionGUID", "ExecutionGUID", executionGUID);

            return paramsTable;
        }

        /// <summary>
        /// GetSingleSection returns a details on a single section.
        /// </summary>
        /// <param name="name">section name</param>
        /// <returns>Details of a single section</returns>
        public ExtractedParamsTableWrap GetSingleSection(string name)
        {
            if (!IsConnected)
                return null;
            IEnumerator<ParamsExtractorBase> enumerator = paramHandlers.GetEnumerator();
            bool found = false;

            while (!found && enumerator.MoveNext())
            {
                // The match is on the exact class name, for example "WindowsAdj" and not the
                // config name "WindowsAdjustments".
                if (enumerator.Current.GetType().Name == name)
                    found = true;
            }

            if (!found)
                return null;
            
            // Unlike PerformHandlerDetection, a null list here (CreateFullTable failed) throws on
            // the foreach.
            List<ParamItem> lParamItems = enumerator.Current.CreateFullTable();

            //Copy list to paramTable
            foreach (ParamItem item in lParamItems)
            { 
                if (item != null)
                {
                    // Results go into the same instance table that PerformFullDetection fills, so
                    // repeated calls add to one table rather than starting a new one.
                    paramsTable.InsertParam(item);
                }
            }

            paramsTable = LoadDetectorsDll(paramsTable);
            return paramsTable;
        }

        /// <summary>
        /// LoadDetectorsDll returns a details of Additional extension DLLs on the local computer.
        /// </summary>
        ///
        /// <param name="tab: ExtractedParamsTableWrap"> Details of the computer data to expand.</param>
        /// <returns>Expand part of the ExtractedParamsTableWrap class.</returns>
        ExtractedParamsTableWrap LoadDetectorsDll(ExtractedParamsTableWrap tab)
        {
            return LoadDetectorsDll(tab, false);
        }

        /// <summary>
        /// LoadDetectorsDll expands the table with the additional extension DLLs.
        /// </summary>
        /// 
        /// <param name="tab: ExtractedParamsTableWrap"> Details of the computer data to expand.</param>
        /// <returns>Expand part of the ExtractedParamsTableWrap class.</returns>
        ExtractedParamsTableWrap LoadDetectorsDll(ExtractedParamsTableWrap tab, bool installationMode)
        {
            try
            {
                Logger.Debug("Before Load DetectorsDll");
                tab = LoadDetectors.LoadDetectorsDll(tab, installationMode);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to run external dll", ex);
                // "throw ex" resets the stack trace to this line; the logged exception keeps the
                // original trace.
                throw ex;
            }
            return tab;
        }

        /// <summary>
        /// Values come from appSettings. A missing or empty value, or one that does not convert to
        /// T, returns defaultValue.
        /// </summary>
        public static T GetValue<T>(string name, T defaultValue) where T : IConvertible
        {
            try
            {
                string val = System.Configuration.ConfigurationManager.AppSettings[name];
                if (val == null || val.Length == 0)
                    return defaultValue;
                return (T)Convert.ChangeType(val, typeof(T));
            }
            catch 
            {
                return defaultValue;
            }
        }

        public ExtractedParamsTableWrap CheckFolderAccess(string userName, string pw, string folderPath)
        {
            ExtractedParamsTableWrap table = new ExtractedParamsTableWrap();
            try
            {
                Logger.Info(String.Format("Checking folder access on folder path: {0} with user: {1}", folderPath, userName));

                // Any exception counts as no access; the result row always holds "true" or "false"
                // keyed by the folder path.
                if (CommonUtils.CheckFolderAccess(userName, pw, folderPath))
                {
                    table.InsertParam("FolderAccess", folderPath, "true");
                    Logger.Info("Folder access set to : True");
                    return table;
                }
            }
            catch
            {
                Logger.Warn("Failed to check folder access");
            }

            table.InsertParam("FolderAccess", folderPath, "false");
            Logger.Warn("Folder access set to : False");
            return table;
        }

        /// <summary>
        /// All four arguments are passed through as strings, and the result row is keyed by
        /// logontype. A null logontype throws outside the try, in the final insert.
        /// </summary>
        public ExtractedParamsTableWrap checkUserPermission(string userName, string password, string logontype, string isAdmin)
        {

            ExtractedParamsTableWrap table = new ExtractedParamsTableWrap();
            try
            {
                Logger.Info(String.Format("Checking User Permission: {0} ", userName));

                if (CommonUtils.CheckAdministrationAndLogOnPermissionsForUser(userName, password, logontype, isAdmin))
                {
                    table.InsertParam("User Permission", logontype.ToString(), "true");
                    Logger.Info("User has permission: True");
                    return table;
                }
            }
            catch
            {
                Logger.Warn("User don't have permission");
            }

            table.InsertParam("User Permission", logontype.ToString(), "false");
            Logger.Warn("User don't have permission : False");
            return table;
        }

    }
}
