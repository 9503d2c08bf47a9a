/*
 * Collects facts about installed software as ParamItem entries of category, name and value, mostly
 * under "Applications", with uninstall commands under "Uninstall". InitHandlers wires OtherHandler
 * as the general handler and five methods keyed by category and parameter name, which read
 * registry values, cached WMI tables or fixed folders. OtherHandler is the broad scan. It walks
 * the registry Uninstall keys (twice on 64-bit systems), adds Windows Installer, SQL Server and
 * MMC details, and then enumerates MSI products with their local features and applied patches
 * through msi.dll. The three dictionaries are state that OtherHandler clears, the registry passes
 * fill, and EnumPatches reads for product versions, so the registry passes must run before
 * GetProducts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SRCommon;
using Detector.DataManagement;
using System.Security.Principal;
using System.Globalization;
using System.Data;
using System.Collections;

namespace DetectorLibrary.DetectorHandlers
{
    public class Applications : ParamsExtractorBase
    {
        /// <summary>
        /// enumeration defining the windows installer's UI level 
        /// </summary>
        enum InstallUILevel : int
        {
            /// <summary>
            /// Values 1 to 5 are exclusive levels, while 32, 64, 128 and 256 are flag bits that
            /// Windows Installer lets callers combine with a level. Within this class, only None is
            /// passed, to MsiSetInternalUI.
            /// </summary>
            NoChange = 0, // UI level is unchanged
            Default = 1, // default UI is used
            None = 2, // completely silent installation
            Basic = 3, // simple progress and error handling
            Reduced = 4, // authored UI, wizard dialogs suppressed
            Full = 5, // authored UI with wizards, progress, errors
            EndDialog = 128, // show dialog at the end of install if reboot needed
            ProgressOnly = 64, // show progress dialog only
            HideCancel = 32, // no cancel button on UI (Basic UI only)
            SourceResOnly = 256, // show source resolution dialog only
        }

        /// <summary>
        /// enumeration defining the installation working context
        /// </summary>
        enum Contecxt : int
        {
            /// <summary>
            /// These are bit values in the Windows Installer API. EnumPatches queries patch
            /// properties only in the per-machine context.
            /// </summary>
            MSIINSTALLCONTEXT_USERMANAGED = 1, // per-user managed
            MSIINSTALLCONTEXT_USERUNMANAGED = 2, // per-user non-managed
            MSIINSTALLCONTEXT_MACHINE = 4, // per-machine
        }

        /// <summary>
        /// MsiQueryFeatureState returns this enum. Negative values are error or unknown states.
        /// Advertised and Removed share the value 1, so a returned 1 compares equal to both names.
        /// EnumFeatures reports a feature only when the state is Local.
        /// </summary>
        enum MsiInstallState : int
        {
            NotUsed = -7,  // component disabled
            BadConfig = -6,  // configuration data corrupt
            Incomplete = -5,  // installation suspended or in progress
            SourceAbsent = -4,  // run from source, source is unavailable
            MoreData = -3,  // return buffer overflow
            InvalidArg = -2,  // invalid function argument
            Unknown = -1,  // unrecognized product or feature
            Broken = 0,  // broken
            Advertised = 1,  // advertised feature
            Removed = 1,  // component being removed (action state, not settable)
            Absent = 2,  // uninstalled (or action state absent but clients remain)
            Local = 3,  // installed on local drive
            Source = 4,  // run from source, CD or net
            Default = 5,  // use default, local or source
        }

        /// <summary>
        /// Microsoft installer's possible error codes
        /// </summary>
        enum MsiError : uint
        {
            /// <summary>
            /// The enum is uint so that E_Fail (0x80004005) fits. Success and NoError are both 0,
            /// so comparing against either matches the same result. MsiEnumProducts and
            /// MsiEnumFeatures return these codes directly.
            /// </summary>
            Success = 0,
            NoError = 0,
            AccessDenied = 5,
            AppHelpBlock = 1259,
            BadConfiguration = 1610,
            BadPathName = 161,
            BadQuerySyntax = 1615,
            BadUserName = 2202,
            CallNotImplemented = 120,
            CreateFailed = 1631,
            DatatypeMismatch = 1629,
            DiskFull = 112,
            Directory = 267,
            E_Fail = 0x80004005,
            FileInvalid = 1006,
            FileNotFound = 2,
            FunctionFailed = 1627,
            FunctionNotCalled = 1626,
            IndexAbsent = 1611,
            InstallAlreadyRunning = 1618,
            InstallFailure = 1603,
            InstallLanguageUnsupported = 1623,
            InstallLogFailure = 1622,
            InstallPackageInvalid = 1620,
            InstallPackageOpenFailed = 1619,
            InstallPackageRejected = 1625,
            InstallPackageVersion = 1613,
            InstallPlatformUnsupported = 1633,
            InstallRemoteDisallowed = 1640,
            InstallRemoteProhibited = 1644,
            InstallServiceFailure = 1601,
            InstallSourceAbsent = 1612,
            InstallSuspend = 1604,
            InstallTempUnwritable = 1632,
            InstallTransformFailure = 1624,
            InstallTransformRejected = 1643,
            InstallUIFailure = 1621,
            InstallUserExit = 1602,
            InstallNotUsed = 1634,
            InvalidCommandLine = 1639,
            InvalidData = 13,
            InvalidDataType = 1804,
            InvalidField = 1616,
            InvalidHandle = 6,
            InvalidHandleState = 1609,
            InvalidParameter = 87,
            InvalidTable = 1628,
            MoreData = 234,
            NoData = 232,
            NoMoreItems = 259,
            NotEnoughMemory = 8,
            OpenFailed = 110,
            OutOfMemory = 14,
            PatchPackageInvalid = 1636,
            PatchPackageOpenFailed = 1635,
            PatchPackageUnsupported = 1637,
            PatchTargetNotFound = 1642,
            ProductUninstalled = 1614,
            ProductVersion = 1638,
            SucessRebootRequired = 3010,
            SuccessRebootInitiated = 1641,
            UnknownComponent = 1607,
            UnknownFeature = 1606,
            UnknownProduct = 1605,
            UnknownProperty = 1608,
            UnsupportedType = 1630 
        }

        #region DLL Imports
        /// <summary>
        /// No CharSet is given, so the StringBuilder is marshalled as ANSI text. The product buffer
        /// must hold a 38-character GUID plus its terminator, which is why GetProducts sizes it to
        /// 39.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", SetLastError = true)]
        private static extern MsiError MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);
        /// <summary>
        /// len is in/out: it gives the buffer size in characters and returns the length written, so
        /// callers must reset it before reusing the buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property,
            StringBuilder valueBuf, ref int len);
        /// <summary>
        /// The patch GUID lands in lpPatchBuf. iTransformsBufLengh is in/out for the transforms
        /// buffer, and too small a value yields 234 (more data), which EnumPatches tolerates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiEnumPatches(string product, int iRelatedProductIndex,
            StringBuilder lpPatchBuf, StringBuilder iTransformsBuf, ref int iTransformsBufLengh);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiGetProductProperty(string product, string property,
            StringBuilder valueBuf, ref int len);
        /// <summary>
        /// The handle returned here must be released with MsiCloseHandle, as EnumPatches does after
        /// reading ProductVersion.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiOpenProduct(string product, ref IntPtr handle);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiCloseHandle(IntPtr handle);
        /// <summary>
        /// EnumPatches passes a null user SID together with the machine context and reuses one
        /// buffer for each property name it asks for.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiGetPatchInfoEx(string patch, string product,
            string userSid, int msiInstallContext, string property, StringBuilder valueBuf, ref int len);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiGetProductProperty(IntPtr handle, string property,
            StringBuilder valueBuf, ref int len);
        /// <summary>
        /// The UI level applies to later installer calls in the whole process. EnumPatches sets it
        /// before MsiOpenProduct and does not restore it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiSetInternalUI(uint uiLevel, ref IntPtr window);
        /// <summary>
        /// feature receives the feature name and parent its parent feature. Only the feature name
        /// is read.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern MsiError MsiEnumFeatures(string product, int index,
            StringBuilder feature, StringBuilder parent);
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern MsiInstallState MsiQueryFeatureState(
            string product, string feature);
        #endregion

        /// <summary>
        /// Keyed by display name, and also by subkey name when that name is in braces. Each key
        /// holds the best version found so far. Its keys must stay in step with
        /// InstallAppUninstallStringDictionary, because ExtractApplicationsRegLocal looks up the
        /// same key in both.
        /// </summary>
        private Dictionary<string, ParamItem> InstallAppNameDictionary = new Dictionary<string, ParamItem>();
        /// <summary>
        /// Holds the uninstall command for each key of InstallAppNameDictionary. Entries are added
        /// and removed together with that dictionary.
        /// </summary>
        private Dictionary<string, ParamItem> InstallAppUninstallStringDictionary = new Dictionary<string, ParamItem>();
        /// <summary>
        /// Keyed by Uninstall subkey name, where the first key seen wins. EnumPatches takes a
        /// product's version from here when the product code matches a subkey name, which avoids
        /// opening the product through msi.dll.
        /// </summary>
        private Dictionary<string, ParamItem> allResultsFromRegistry = new Dictionary<string, ParamItem>();

        public Applications(WMITableCache cache, WmiAccess wmiAccess)
            : base(cache, wmiAccess)
        {
            this.wmiAccess = wmiAccess;
        }

        /// <summary>
        /// Registers the handlers this extractor exposes. otherHandler is set on its own, and each
        /// tableParamHandling key pairs the category "Applications" with a parameter name, spelled
        /// exactly as the lookup must match, including "Oracel".
        /// </summary>
        protected override void InitHandlers()
        {
            otherHandler = new GetParametersHandlerDlg(OtherHandler);
            GetParametersHandlerDlg handler = new GetParametersHandlerDlg(ExtractCommonSoftware);
            tableParamHandling.Add(new DictionaryEntry("Applications", "MDAC"), handler);
            handler = new GetParametersHandlerDlg(ExtractPlatformInfo);
            tableParamHandling.Add(new DictionaryEntry("Applications", "Platform"), handler);
            handler = new GetParametersHandlerDlg(ExtractServicePack);
            tableParamHandling.Add(new DictionaryEntry("Applications", "Service Pack"), handler);
            handler = new GetParametersHandlerDlg(ExtractSCSI);
            tableParamHandling.Add(new DictionaryEntry("Applications", "Microsoft iSCSI Initiator"), handler);
            handler = new GetParametersHandlerDlg(ExtractOracel);
            tableParamHandling.Add(new DictionaryEntry("Applications", "Oracel"), handler);
        }

        /// <summary>
        /// Runs the broad scan in a fixed order: registry passes, Windows Installer version, SQL
        /// Server editions, MMC version, then MSI products. Only the SQL block is wrapped in a try,
        /// so an exception from the registry pass or the msi.dll version read ends the whole call.
        /// </summary>
        private List<ParamItem> OtherHandler()
        {
            List<ParamItem> result = new List<ParamItem>();

            // The dictionaries are reset once per call. They are not reset between the two
            // registry passes, so the Wow6432Node pass also returns every entry kept from the
            // native pass.
            InstallAppNameDictionary = new Dictionary<string, ParamItem>();
            InstallAppUninstallStringDictionary = new Dictionary<string, ParamItem>();
            allResultsFromRegistry = new Dictionary<string, ParamItem>();

            // false selects the native registry view. Its items go in first, so they come first in
            // the result.
            result.AddRange(ExtractApplicationsRegLocal(false));

            Logger.Debug(string.Format("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall count = {0}", result.Count));

            // The second pass runs only on 64-bit systems. The items it returns that are already
            // present by Contains are skipped, so entries carried over from the first pass are not
            // duplicated.
            if (CommonUtils.Is64BitOperationSystem())
            {
                Logger.Debug("System version is set to 64bit. check the Wow6432Node registry key");
                List<ParamItem> tmpResult = new List<ParamItem>();
                tmpResult = ExtractApplicationsRegLocal(true);
                Logger.Debug(string.Format("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall count = {0}",tmpResult.Count));
                foreach (ParamItem singleResult in tmpResult)
                {
                    if (!result.Contains(singleResult))
                    {
                        result.Add(singleResult);
                    }
                }
            }

            //canculate windows installer version                       
            Logger.Debug("Get windows installer version");
            // The value comes from the FileVersion resource of msi.dll under the folder named by
            // the WinDir variable. This call has no try around it, so a missing variable or file
            // makes OtherHandler throw.
            result.Add(new ParamItem("Applications",
                "WindowsInstaller",
                FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetEnvironmentVariable("WinDir"), @"system32\msi.dll")).FileVersion.ToString()));
                
            Logger.Debug("Detect SQL Server editions");
            // 0x80000002 is the predefined HKEY_LOCAL_MACHINE handle. unchecked lets the value,
            // which is above int.MaxValue, wrap into an int for the IntPtr.
            IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
            try
            {
                Win32KeyProvider localRegistry = new Win32KeyProvider("", HKEY_LOCAL_MACHINE);
                // If the SQL Server key is missing or any later read fails, the empty catch below
                // swallows the exception and no SQL items are added. MMC and MSI detection still
                // run.
                string[] subkeys = localRegistry.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", false, false).GetSubKeyNames();
                List<string> filteredSQLKeys = new List<string>();
                Logger.Debug("Reading SQL keys");
                foreach (string subkey in subkeys)
                {
                    // Only instance subkeys whose names start with MSSQL are kept. For example,
                    // "MSSQL10.SQLEXPRESS" leads to the path SOFTWARE\Microsoft\Microsoft SQL
                    // Server\MSSQL10.SQLEXPRESS\Setup below.
                    if (subkey.StartsWith("MSSQL"))
                    {
                        filteredSQLKeys.Add(subkey);
                    }
                }

                foreach (string SQLVersionKey in filteredSQLKeys)
                {
                    Logger.Debug("Reading MSSQL key");
                    string registryPath = string.Format("{0}\\{1}\\Setup", "SOFTWARE\\Microsoft\\Microsoft SQL Server", SQLVersionKey);
                    IRegistryKeyProvider key = localRegistry.OpenSubKey(registryPath, false, false);
                    // An instance without a Setup subkey is skipped rather than ending the loop.
                    if (key == null)
                    {
                        continue;
                    }
                    string editionType = key.GetValue("EditionType", "").ToString();
                    string edition = key.GetValue("Edition", "").ToString();

                    // EditionType is preferred and Edition is the fallback. An EditionType of
                    // "Express Edition" yields the item "SQL Server Express Edition" = "Yes". When
                    // both values are empty, nothing is added.
                    if (editionType != String.Empty)
                        result.Add(new ParamItem("Applications", string.Format("{0} {1}", "SQL Server", editionType.ToString()), "Yes"));
                    else if (edition != String.Empty)
                        result.Add(new ParamItem("Applications", string.Format("{0} {1}", "SQL Server", edition.ToString()), "Yes"));
                }
            }
            catch { }

            Logger.Debug("Get MMC version");
            string mmcPath = Path.Combine(Environment.GetEnvironmentVariable("WinDir"), @"system32\mmc.exe");
            // The version is built from the four numeric file-version parts rather than the
            // FileVersion string. Parts 6, 1, 7600 and 16385 give "6.1.7600.16385". A missing
            // mmc.exe simply adds no item.
            if (File.Exists(mmcPath))
            {
                FileVersionInfo favInfo = FileVersionInfo.GetVersionInfo(mmcPath);
                result.Add(new ParamItem("Applications", "MMC", String.Format("{0}.{1}.{2}.{3}",
                                                                                favInfo.FileMajorPart,
                                                                                favInfo.FileMinorPart,
                                                                                favInfo.FileBuildPart,
                                                                                favInfo.FilePrivatePart)));
            }

            // This must stay after the registry passes, because EnumPatches reads
            // allResultsFromRegistry, which they fill.
            result.AddRange(GetProducts());

            DateTime finished = DateTime.Now;

            Logger.Debug(string.Format("total count = {0}", result.Count));
                
            return result;
        }

        /// <summary>
        /// Walks MSI product indexes from 0 and adds each product's local features and then its
        /// applied patches. An exception anywhere returns the items gathered so far instead of
        /// propagating.
        /// </summary>
        private List<ParamItem> GetProducts()
        {
            Logger.Debug("Start getting MSI products");
            DateTime start = DateTime.Now;

            List<ParamItem> paramItems = new List<ParamItem>();
            int iProductIndex = 0;
            try
            {
                StringBuilder lpProductBuf = new StringBuilder(39);
                StringBuilder lpValueBuf = new StringBuilder(1024);
                StringBuilder iTransformsBuf = new StringBuilder(39);

                bool _continue = true;
                while (_continue)
                {
                    // The product GUID buffer is read only when the call found a product. On the
                    // call that ends the enumeration, the buffer still holds the previous GUID.
                    MsiError e = MsiEnumProducts(iProductIndex, lpProductBuf);
                    // Any other code, such as AccessDenied or BadConfiguration, adds nothing for
                    // that index but does not stop the loop.
                    if (e == MsiError.Success)
                    {
                        // Features come before patches for each product, and both receive the same
                        // GUID string.
                        paramItems.AddRange(EnumFeatures(lpProductBuf.ToString()));
                        paramItems.AddRange(EnumPatches(lpProductBuf.ToString()));
                    }

                    // The loop stops on NoMoreItems, on InvalidParameter or once the index passes
                    // 1000, so at most 1002 calls are made.
                    if ((e == MsiError.NoMoreItems) || (e == MsiError.InvalidParameter) || (iProductIndex > 1000))
                    {
                        _continue = false;
                    }

                    // Windows Installer expects the index to start at 0 and rise by one on each
                    // call, so it advances on every pass whatever the result.
                    iProductIndex++;
                }

                DateTime finished = DateTime.Now;
                TimeSpan ts = finished.Subtract(start);
                ts = ts.Duration();
                string time = ts.ToString();

                return paramItems;
            }
            catch (Exception)
            {
                return paramItems;
            }
        }

        /// <summary>
        /// Reads the product's name and version first, then enumerates the product's patches up to
        /// index 199. For each patch in state "1" it adds three Applications items and, when the
        /// patch is uninstallable, three Uninstall items holding an msiexec removal command.
        /// Failures while reading one patch are logged and skipped, and a failure in the loop
        /// itself ends it with what was collected.
        /// </summary>
        private List<ParamItem> EnumPatches(string product)
        {
            bool _continue = true;
            List<ParamItem> paramItems = new List<ParamItem>();
            IntPtr handler = IntPtr.Zero;
            int iPatchIndex = 0;
            int iPatchCounter = 0;
            int iReturn;
            int iNameLength = 1024;
            int iVersionLength = 38;
            StringBuilder iVersionBuf = new StringBuilder(iVersionLength);
            StringBuilder iTransformsBuf = new StringBuilder(4096);
            StringBuilder lpValueBuf = new StringBuilder(iNameLength);
            StringBuilder DisplayValueBuf = new StringBuilder(iNameLength);
            // These defaults remain when the lookups below fail. The inner catch swallows the
            // error, and patch enumeration still runs.
            string productVersion = "0.0.0.0";
            string NoVersyionNumber = "0";
            string productName = String.Empty;

            try
            {
                try
                {
                    // The return code is ignored, so a failed call leaves productName as whatever
                    // the buffer held, which is empty on the first use. iNameLength is reset
                    // afterwards because the call overwrites it.
                    MsiGetProductInfo(product, "ProductName", lpValueBuf, ref iNameLength);
                    productName = lpValueBuf.ToString();
                    iNameLength = 1024;

                    // The product code matches an Uninstall subkey name only for products found in
                    // the registry passes. Otherwise the product is opened with silent UI to read
                    // its ProductVersion property.
                    if (!allResultsFromRegistry.ContainsKey(product))
                    {
                        IntPtr window = IntPtr.Zero;
                        MsiSetInternalUI((int)InstallUILevel.None, ref window);
                        MsiOpenProduct(product, ref handler);
                        iNameLength = 1024;
                        MsiGetProductProperty(handler, "ProductVersion", DisplayValueBuf, ref iNameLength);
                        productVersion = DisplayValueBuf.ToString();
                        MsiCloseHandle(handler);
                    }
                    else
                        productVersion = allResultsFromRegistry[product].Value.ToString();

                    // Takes the last dot-separated part. "12.0.6612.1000" gives "1000", which
                    // becomes the value of the "- Patch n" items below.
                    if (productVersion.Contains("."))
                        NoVersyionNumber = productVersion.Split('.')[productVersion.Split('.').Length - 1];
                }
                catch { }

                while (_continue)
                {
                    iReturn = MsiEnumPatches(product, iPatchIndex, iVersionBuf, iTransformsBuf, ref iVersionLength);

                    // 0 and 234 keep the loop going. Any other code stops it, and the check below
                    // then blocks the patch buffer, which may still hold the previous GUID.
                    if (iReturn != 0 && iReturn != 234) //234 - more data
                    {
                        _continue = false;
                    }

                    // The non-short-circuit & evaluates both sides. The result is the same as with
                    // &&, because both are plain boolean reads.
                    if (iVersionBuf.Length > 0 & _continue)
                    {
                        String patchGUID = iVersionBuf.ToString();
                        try
                        {
                            // The length is in/out and the buffer is shared, so both are reset
                            // before each property read. A call that writes nothing then yields an
                            // empty string rather than the previous property.
                            iNameLength = 1024;

                            if (lpValueBuf.Length > 0)
                                lpValueBuf.Remove(0, lpValueBuf.Length);

                            MsiGetPatchInfoEx(patchGUID, product, null, (int)Contecxt.MSIINSTALLCONTEXT_MACHINE, "State", lpValueBuf, ref iNameLength);

                            String patchState = lpValueBuf.ToString();

                            if (patchState == "1") // 1 - patch is registered
                            {
                                // The counter advances only for patches in state "1", so patch
                                // numbers in the names are consecutive among those patches. For
                                // product "Foo", the second such patch is named "Foo - Patch 2".
                                iPatchCounter++;

                                iNameLength = 1024;

                                if (lpValueBuf.Length > 0)
                                    lpValueBuf.Remove(0, lpValueBuf.Length);

                                MsiGetPatchInfoEx(patchGUID, product, null, (int)Contecxt.MSIINSTALLCONTEXT_MACHINE, "DisplayName", lpValueBuf, ref iNameLength);
                                String patchName = lpValueBuf.ToString();

                                iNameLength = 1024;

                                if (lpValueBuf.Length > 0)
                                    lpValueBuf.Remove(0, lpValueBuf.Length);

                                MsiGetPatchInfoEx(patchGUID, product, null, (int)Contecxt.MSIINSTALLCONTEXT_MACHINE, "Uninstallable", lpValueBuf, ref iNameLength);
                                String isUninstallable = lpValueBuf.ToString();

                                // The GUID and display name items carry the full product version.
                                // The numbered item carries only its last part.
                                paramItems.Add(new ParamItem("Applications", patchGUID.ToString(), productVersion.ToString()));
                                paramItems.Add(new ParamItem("Applications", patchName.ToString(), productVersion.ToString()));
                                paramItems.Add(new ParamItem("Applications", string.Format("{0} - Patch {1}", productName, iPatchCounter.ToString()), NoVersyionNumber));

                                if (isUninstallable == "1") // 1 - inPatchuninstallable
                                {
                                    // The same removal command is filed under all three names. For
                                    // product P and patch Q it reads "Msiexec /I P
                                    // MSIPATCHREMOVE=Q".
                                    paramItems.Add(new ParamItem("Uninstall", patchGUID, String.Format("Msiexec /I {0} MSIPATCHREMOVE={1}", product, patchGUID)));
                                    paramItems.Add(new ParamItem("Uninstall", patchName, String.Format("Msiexec /I {0} MSIPATCHREMOVE={1}", product, patchGUID)));
                                    paramItems.Add(new ParamItem("Uninstall", string.Format("{0} - Patch {1}", productName, iPatchCounter.ToString()), string.Format("Msiexec /I {0} MSIPATCHREMOVE={1}", product, patchGUID)));
                                }
                            }
                        }
                        catch
                        {
                            Logger.Warn(string.Format("Failed to detect patch {0} params", patchGUID));
                        }
                    }

                    // The call may change the transforms length, so it is set back to 38 before
                    // the next index.
                    iVersionLength = 38;
                    iPatchIndex++;

                    // The warning is logged whenever the index reaches 200, even when the
                    // enumeration had already ended at index 199.
                    if (iPatchIndex == 200)
                    {
                        _continue = false;
                        Logger.Warn(string.Format("While detecting product:\"{0}\" the detection cross the patch limit of {1} patches", productName, 200));
                    }
                }
            }
            catch
            {
                Logger.Warn(string.Format("Failed to detect product {0} patches", product));
            }

            return paramItems;
        }

        /// <summary>
        /// Enumerates the product's features by index and reports each one whose state is Local as
        /// "&lt;product GUID&gt; &lt;feature&gt;" = "Yes". Only NoMoreItems ends the loop early.
        /// Any other return code still queries the buffer's current name and moves on, so a
        /// repeated error runs to the limit of 200.
        /// </summary>
        private List<ParamItem> EnumFeatures(string product)
        {
            Logger.Debug("Start Enum Features");
            List<ParamItem> paramItems = new List<ParamItem>();
            StringBuilder lpValueBuf = new StringBuilder(5000);
            StringBuilder lpValueBuf2 = new StringBuilder(5000);
            int featureIndex = 0;
            List<string> runApaltEntries = new List<string>();
            List<string> localEntries = new List<string>();
            bool _continue = true;
            while (_continue)
            {
                MsiError MsiRet = MsiEnumFeatures(product, featureIndex, lpValueBuf, lpValueBuf2);
                if (MsiRet != MsiError.NoMoreItems)
                {
                    // The feature name is read from the buffer the enumeration call just filled.
                    // The parent buffer is not consulted.
                    MsiInstallState state = MsiQueryFeatureState(product.ToString(), lpValueBuf.ToString());

                    if (state == MsiInstallState.Local) //installed locally
                    {
                        paramItems.Add(new ParamItem("Applications", string.Format("{0} {1}", product.ToString(), lpValueBuf.ToString()), "Yes"));
                    }

                    featureIndex++;
                    // This bounds the loop at 200 indexes, whatever the return codes were.
                    if (featureIndex == 200)
                    {
                        _continue = false;
                        Logger.Warn(string.Format("While detecting product:\"{0}\" features the detection crossed the patch limit of {1} patches", product.ToString(), 200));
                    }
                }
                else
                {
                    _continue = false;
                }
            }

            return paramItems;
        }

        /// <summary>
        /// Reads every subkey of the Uninstall key in the view chosen by is64Bit, which is passed
        /// to each OpenSubKey call, and keeps one entry per display name. The shared dictionaries
        /// are updated in place, and the result lists every key they hold, each as a name item
        /// followed by its uninstall item. An error on one subkey is logged and skipped. An error
        /// opening the Uninstall key is logged and rethrown to OtherHandler.
        /// </summary>
        private List<ParamItem> ExtractApplicationsRegLocal(bool is64Bit)
        {
            Logger.Debug("ExtractApplicationsRegLocal - Start");
            List<ParamItem> result = new List<ParamItem>();

            IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
            try
            {
                Logger.Debug("ExtractApplicationsRegLocal - get Win32KeyProvider for local machine");
                Win32KeyProvider localRegistry = new Win32KeyProvider("", HKEY_LOCAL_MACHINE);

                Logger.Debug(@"ExtractApplicationsRegLocal - OpenSubKey of SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ is64Bit" + is64Bit.ToString());
                string[] appNameList = localRegistry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", false ,is64Bit).GetSubKeyNames();

                foreach (string appName in appNameList)
                {
                    try
                    {
                        Logger.Debug(@"ExtractApplicationsRegLocal - current appName is " + appName);                        
                        // The value count from this key decides whether a nameless entry is skipped
                        // below.
                        int valueCount = localRegistry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + appName, false, is64Bit).ValueCount;                        
                        string appNamePath = string.Format("{0}{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", appName);
                        Logger.Debug(@"ExtractApplicationsRegLocal - current appNamePath is " + appNamePath);                        
                        IRegistryKeyProvider itemKey = localRegistry.OpenSubKey(appNamePath, false ,is64Bit);
                        Logger.Debug(@"ExtractApplicationsRegLocal - current appNamePath is " + appNamePath);
                        string newKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + appName;
                        Logger.Debug(@"ExtractApplicationsRegLocal - current newKey is " + newKey);
                        
                        // Missing values default to empty strings, so the Quiet* fallbacks and the
                        // skip test below can compare against string.Empty.
                        string uninstallString = itemKey.GetValue("UninstallString", "").ToString();
                        Logger.Debug(@"ExtractApplicationsRegLocal - current uninstallString is " + uninstallString);       
                        string displayName = itemKey.GetValue("DisplayName", string.Empty).ToString();
                        Logger.Debug(@"ExtractApplicationsRegLocal - current displayName is " + displayName);       
                        string quietDisplayName = itemKey.GetValue("QuietDisplayName", string.Empty).ToString();
                        Logger.Debug(@"ExtractApplicationsRegLocal - current quietDisplayName is " + quietDisplayName);       
                        string quietUninstallString = itemKey.GetValue("QuietUninstallString", string.Empty).ToString();
                        Logger.Debug(@"ExtractApplicationsRegLocal - current quietUninstallString is " + quietUninstallString);      

                        if (uninstallString == string.Empty && quietUninstallString != string.Empty)
                            uninstallString = quietUninstallString;

                        if (displayName == string.Empty && quietDisplayName != string.Empty)
                            displayName = quietDisplayName;

                        // A key with no display name, no uninstall command and at most three
                        // values is treated as an empty stub and skipped. A key with four or more
                        // values is kept under its subkey name.
                        if (displayName == string.Empty && uninstallString == string.Empty && valueCount <= 3)
                        {
                            itemKey.Close(false);
                            continue;
                        }

                        if (displayName == string.Empty)
                            displayName = appName;

                        // "Yes" stands in when DisplayVersion is missing. EnumPatches then finds
                        // no dot in it.
                        string version = itemKey.GetValue("DisplayVersion", "Yes").ToString();
                        Logger.Debug(@"ExtractApplicationsRegLocal - current version is " + version);                     

                        // The entry is recorded before the duplicate check, so keys that lose the
                        // version comparison below still appear here.
                        if (!allResultsFromRegistry.ContainsKey(appName))
                            allResultsFromRegistry.Add(appName, new ParamItem("Applications", displayName, version));

                        if (InstallAppNameDictionary.ContainsKey(displayName) == true)
                        {
                            string oldVersion = InstallAppNameDictionary[displayName].Value.ToString();
                            Logger.Debug(string.Format("Two pruducts of {0} were found with versions: {1} , {2}", displayName,version, oldVersion));
                            // When CompareVersions(oldVersion, version, false) returns true, the
                            // stored entry and its uninstall string are dropped and replaced by
                            // this key. Otherwise this key is skipped and the stored entry stays.
                            if (CommonUtils.CompareVersions(oldVersion, version, false))
                            {
                                InstallAppNameDictionary.Remove(displayName);
                                InstallAppUninstallStringDictionary.Remove(displayName);
                                Logger.Debug(string.Format("Version {0} was removed", oldVersion));
                            }
                            else
                            {
                                itemKey.Close(false);
                                continue; //already contains for the same display name the current version or later
                            }
                        }

                        InstallAppNameDictionary.Add(displayName, new ParamItem("Applications", displayName, version));
                        //check if non free uninstall installed. if so can't find the uninstall string
                        if (uninstallString.ToLower(CultureInfo.InvariantCulture).StartsWith("rundll32") & is64Bit)
                            InstallAppUninstallStringDictionary.Add(displayName, new ParamItem("Uninstall", displayName, string.Format("{0}{1}", uninstallString, "(32BitUninstallString)")));
                        else
                            InstallAppUninstallStringDictionary.Add(displayName, new ParamItem("Uninstall", displayName, uninstallString)); 
                        
                        // Braced subkey names are also added under the subkey name itself. These
                        // entries skip the version check, and a duplicate key throws
                        // ArgumentException, which the empty catch swallows. This happens, for
                        // example, when the display name had already defaulted to that same subkey
                        // name.
                        if (appName.StartsWith("{") & appName.EndsWith("}"))
                        {
                            try
                            {
                                InstallAppNameDictionary.Add(appName, new ParamItem("Applications", appName, version));

                                if (uninstallString.ToLower(CultureInfo.InvariantCulture).StartsWith("rundll32") & is64Bit)
                                    InstallAppUninstallStringDictionary.Add(appName, new ParamItem("Uninstall", appName, string.Format("{0}{1}", uninstallString, "(32BitUninstallString)")));
                                else
                                    InstallAppUninstallStringDictionary.Add(appName, new ParamItem("Uninstall", appName, uninstallString));
                            }
                            catch { }
                        }

                        itemKey.Close(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Failed reading uninstall key values, error: " + ex.Message);
                    }
                }

                localRegistry.Close(false);

                // Every name key has a matching uninstall key, because the two dictionaries are
                // added to and removed from together.
                foreach (string key in InstallAppNameDictionary.Keys)
                {
                    result.Add(InstallAppNameDictionary[key]);
                    result.Add(InstallAppUninstallStringDictionary[key]);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to detect Application through registry", ex);
                // OtherHandler does not catch this, so a failure to open the Uninstall key ends
                // the whole scan.
                throw ex;
            }
        }

        /// <summary>
        /// Checks fixed registry values for common components and adds one Applications item for
        /// each non-empty value. The SQL collation item is always added, as N\A when empty. Any
        /// exception stops the remaining checks and returns what was collected.
        /// </summary>
        private List<ParamItem> ExtractCommonSoftware()
        {
            List<ParamItem> result = new List<ParamItem>();
            Logger.Debug("Running ExtractCommonSoftware");
            try
            {
                // DataAccess\Version is preferred, and MDAC_CORE28\ComponentVersion is read only
                // when the first value is empty.
                string value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\DataAccess", "Version").ToString();
                if (value.Length != 0)
                    result.Add(new ParamItem("Applications", "MDAC", value));
                else
                {
                    value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\Advanced INF Setup\MDAC_CORE28", "ComponentVersion").ToString();
                    if (value.Length != 0)
                        result.Add(new ParamItem("Applications", "MDAC", value));
                }

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\Active Setup\Installed Components\{08B0E5C0-4FCB-11CF-AAA5-00401C608500}", "Version").ToString();
                // Commas become dots, so "5,0,3810,0" is reported as "5.0.3810.0".
                value = value.Replace(',', '.');
                if (value.Length != 0)
                    result.Add(new ParamItem("Applications", "JavaVM", value));

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\DirectX", "Version").ToString();
                if (value.Length != 0)
                    result.Add(new ParamItem("Applications", "DirectX", value));

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\Internet Explorer", "Version").ToString();
                if (value.Length != 0)
                    result.Add(new ParamItem("Applications", "Internet Explorer", value));

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings", "MinorVersion").ToString();
                // Only the single character after "SP" is taken, so "SP2" gives "2". If "SP" ends
                // the string, Substring throws, and the Media Player and SQL collation checks are
                // skipped.
                int i = value.IndexOf("SP");
                if (i != -1)
                {
                    value = value.Substring(i + 2, 1);
                    if (value.Length != 0)
                        result.Add(new ParamItem("Applications", "Internet Explorer SP", value));
                }

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\MediaPlayer\PlayerUpgrade", "PlayerVersion").ToString();
                if (value.Length != 0)
                    result.Add(new ParamItem("Applications", "Windows Media Player", value));

                value = CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\MSSQLServer\MSSQLServer", "DefaultCollationName").ToString();
                if (value.Length != 0)
                    result.Add(new ParamItem("SQL", "DefaultCollationName", value));
                else
                    result.Add(new ParamItem("SQL", "DefaultCollationName", @"N\A"));

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to detect ExtractCommonSoftware", ex);
                return result;
            }
        }

        /// <summary>
        /// SetUpNames holds a semicolon-separated list, and each name s is looked up as the value
        /// "SetUpName_" + s under the same key. "A;B;" yields the PlatformInfo items A and B,
        /// because RemoveEmptyEntries drops the trailing empty part.
        /// </summary>
        private List<ParamItem> ExtractPlatformInfo()
        {
            List<ParamItem> result = new List<ParamItem>();
            Logger.Debug("Running ExtractPlatformInfo");
            try
            {
                string setupNames = CommonUtils.GetRegValue(@"SOFTWARE\Server Readiness\GUI", "SetUpNames", "",CommonUtils.Is64BitOperationSystem()).ToString();
                Logger.Debug(string.Format("Setup Names found: {0}",setupNames));
                string[] setupNamesArray = setupNames.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in setupNamesArray)
                {
                    string regValue = CommonUtils.GetRegValue(@"SOFTWARE\Server Readiness\GUI", "SetUpName_" + s, "" ,CommonUtils.Is64BitOperationSystem()).ToString();
                    ParamItem setup = new ParamItem("PlatformInfo", s, regValue);
                    result.Add(setup);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to detect ExtractPlatformInfo", ex);
                return result;
            }
        }
      
        /// <summary>
        /// Reads the cached Win32_OperatingSystem table and adds the service pack, the OS
        /// description, the OS name and a version item named after the OS name. An exception
        /// returns whatever was added before it.
        /// </summary>
        private List<ParamItem> ExtractServicePack()
        {
            List<ParamItem> result = new List<ParamItem>();
            Logger.Debug("Running ExtractServicePack");
            try
            {
                DataTable table = cache["Win32_OperatingSystem"];
                result.Add(ExtractSingleRowParam("Applications", "Service Pack", table, "ServicePackMajorVersion"));
                result.Add(ExtractSingleRowParam("Applications", "OS Description", table, "OtherTypeDescription"));
                ParamItem name = ExtractSingleRowParam("Applications", "OS Name", table, "Name");
                // The name is cut at the first "|", so "X|C:\Windows|..." becomes "X". If the name
                // has no "|", Substring throws, and only the first two items are returned.
                name.Value = name.Value.Substring(0, name.Value.IndexOf("|"));
                // The version item's name is the trimmed OS name, so it must be built after the
                // trim above.
                ParamItem version = ExtractSingleRowParam("Applications", name.Value, table, "Version");
                result.Add(name);
                result.Add(version);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to ExtractServicePack", ex);
                return result;
            }
        }

        /// <summary>
        /// Adds the iSCSI initiator item when any cached Win32_SCSIController row has that exact
        /// caption. A missing or empty table returns an empty list.
        /// </summary>
        private List<ParamItem> ExtractSCSI()
        {
            List<ParamItem> result = new List<ParamItem>();
            Logger.Debug("Running ExtractSCSI");
            try
            {
                DataTable table = cache["Win32_SCSIController"];
                if (table == null || table.Rows.Count == 0)
                    return result;
                if (table.Select("caption = 'Microsoft iSCSI Initiator'").Length != 0)
                    result.Add(new ParamItem("Applications", "Microsoft iSCSI Initiator", "Yes"));
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to ExtractSCSI", ex);
                return result;
            }
        }

        /// <summary>
        /// Checks fixed inventory folders on the C: and D: drives and adds one item for each folder
        /// that exists. The 8.1.7.4.1 PatchSets folder is checked twice, under a server name and a
        /// client name, so one folder can produce both items. The two ODBC entries share a name but
        /// differ in value.
        /// </summary>
        private List<ParamItem> ExtractOracel()
        {
            List<ParamItem> result = new List<ParamItem>();
            Logger.Debug("Running ExtractOracel");
            try
            {
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.server\8.1.7.0.0", "Oracle 8i Server", "8.1.7.0.0");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\PatchSets\oracle.server\8.1.7.4.1", "Oracle 8i Server Patch", "8.1.7.4.1");

                AddParamAccordingDirectory(ref result, @"D:\oracle\product\10.2.0\client_1\inventory\Components21\oracle.client\10.2.0.1.0", "Oracle 10.2 Client", "10.2.0.1.0");
                AddParamAccordingDirectory(ref result, @"D:\oracle\product\10.2.0\client_1\inventory\Patches21\oracle.client\10.2.0.2.0", "Oracle 10.2 Client Patch", "10.2.0.2.0");
                AddParamAccordingDirectory(ref result, @"D:\oracle\product\10.2.0\db_1\inventory\Components21\oracle.server\10.2.0.1.0", "Oracle 10.2 Server", "10.2.0.1.0");
                AddParamAccordingDirectory(ref result, @"D:\oracle\product\10.2.0\db_1\inventory\Patches21\oracle.server\10.2.0.2.0", "Oracle 10.2 Server Patch", "10.2.0.2.0");

                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.client\10.1.0.2.0", "Oracle 10.1 Client", "10.1.0.2.0");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Patches\oracle.client\10.1.0.4.0", "Oracle 10.1 Client Patch", "10.1.0.4.0");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.p2k.odbc\10.1.0.4.0", "Oracle 10.1 Client ODBC Patch", "10.1.0.4.0");

                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.client\8.1.7.0.0", "Oracle 8i Client", "8.1.7.0.0");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\PatchSets\oracle.server\8.1.7.4.1", "Oracle 8i Client Patch", "8.1.7.4.1");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.p2k.odbc\8.1.7.7.0", "Oracle 8i Client ODBC Patch", "8.1.7.7.0");
                AddParamAccordingDirectory(ref result, @"C:\Program Files\Oracle\Inventory\Components\oracle.p2k.odbc\8.1.7.8.0", "Oracle 8i Client ODBC Patch", "8.1.7.8.0");

                return result;
            }

            catch (Exception ex)
            {
                Logger.Error("Failed to ExtractOracel", ex);
                return result;
            }
        }

        /// <summary>
        /// The list is changed in place by Add. Directory.Exists returns false rather than throwing
        /// for a missing or inaccessible path, and the empty catch keeps any other failure from
        /// stopping the remaining folder checks.
        /// </summary>
        private void AddParamAccordingDirectory(ref List<ParamItem> result, string path, string entry, string entryData)
        {
            try
            {
                if (Directory.Exists(path))
                    result.Add(new ParamItem("Applications", entry, entryData));
            }
            catch { }
        }
    }
}
