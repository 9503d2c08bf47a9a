/*
 * Extends a parameter table with plug-in assemblies found in a DetectorPlugin folder beside the
 * entry assembly. Each DLL is loaded, and every type in it that can be created with a
 * parameterless constructor is instantiated. Those implementing IExpandDetector are handed the
 * table in turn, and each one's returned table becomes the input for the next.
 */
using System;
using System.IO;
using System.Reflection;
using Detector.DataManagement;
using Detector.DetectorInterface;
using System.Globalization;
using SRCommon;

namespace DetectorLibrary
{
    public class LoadDetectors
    {
        #region public functions

        /// <summary>
        /// Same as the two-argument form with installation mode off, so every DLL in the folder is
        /// considered.
        /// </summary>
        public static ExtractedParamsTableWrap LoadDetectorsDll(ExtractedParamsTableWrap tab)
        {
            return LoadDetectorsDll(tab, false);
        }

        /// <summary>
        /// LoadDetectorsDll Additional extension DLLs on the local computer.
        /// </summary>
        ///
        /// <param name="tab: ExtractedParamsTableWrap"> Details of the computer data to expand.</param>
        /// <returns>Expand part of the ExtractedParamsTableWrap class.</returns>
        public static ExtractedParamsTableWrap LoadDetectorsDll(ExtractedParamsTableWrap tab, bool installationMode)
        {
            Logger.Debug("Start LoadDetectorsDll");
            string pluginFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "DetectorPlugin");

            Logger.Debug(string.Format("Checking plug-ins in directory: {0}", pluginFolder));
            Logger.Debug("Create new ExtractedParamsTableWrap");
            ExtractedParamsTableWrap paramsTable = new ExtractedParamsTableWrap();
            paramsTable = tab;

            // With no plug-in folder, the input table is returned unchanged.
            if (!Directory.Exists(pluginFolder))
                return paramsTable;

            string[] dllFiles = Directory.GetFiles(pluginFolder, "*.dll");
            foreach (string dllPath in dllFiles)
            {
                try
                {
                    // In installation mode only files whose names end in _inst_.dll, compared
                    // case-insensitively, are loaded; otherwise every DLL is.
                    if (!installationMode || dllPath.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("_inst_.dll"))
                    {
                        AssemblyName dllAssemblyName = AssemblyName.GetAssemblyName(dllPath);
                        Assembly dllAssembly = Assembly.Load(dllAssemblyName);

                        // Walk through each type in the assembly looking for our class
                        Type[] dllTypes = dllAssembly.GetTypes();

                        foreach (Type dllType in dllTypes)
                        {
                            object dllTypeAct;
                            try
                            {
                                // Types that cannot be created this way, such as abstract classes
                                // or types without a parameterless constructor, are skipped; every
                                // creatable type is instantiated, not only plug-in classes.
                                dllTypeAct = Activator.CreateInstance(dllType);
                            }
                            catch
                            {
                                //Nothing for me to do, continue to next type in assembly.
                                continue;
                            }

                            // See if this type implementing IExpandDetector.
                            if (dllTypeAct is IExpandDetector)
                            {
                                Logger.Info(string.Format("Detector has found detector Dll: {0}", dllPath));
                                IExpandDetector ExpandDllInst = (IExpandDetector)dllTypeAct;
                                // The plug-in may return the same table or a new one; whatever it
                                // returns replaces paramsTable for later plug-ins and for the
                                // caller.
                                paramsTable = ExpandDllInst.ExpandDetector(paramsTable);
                            }
                        }
                    }
                }
                catch (System.BadImageFormatException ex)
                {
                    // A file that is not a loadable .NET assembly is logged and skipped, so the
                    // remaining DLLs are still tried.
                    Logger.Error("Error", ex);
                }// every dll in the directory will be checked
                catch (System.Exception ex)
                {
                    // Any other failure is rethrown and stops processing of the remaining DLLs;
                    // DetectorManager logs and rethrows it as well.
                    throw ex;
                }
            }

            return paramsTable;
        }
        #endregion
    }
}
