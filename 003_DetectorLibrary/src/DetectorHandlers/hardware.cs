/*
 * Collects hardware facts from WMI classes and turns them into ParamItem lists, grouped under
 * section names such as HW, OtherHW, Display, per-slot memory groups and per-device sound groups.
 * InitHandlers registers each private Extract method under a (section, parameter) key, so one key
 * pulls in a whole group of related items. Each extractor reads a table through GetTable and the
 * shared cache, or in the RAM case queries WMI directly, and maps columns to items with
 * ExtractSingleRowParam. Every extractor catches its own failure, logs it and returns the items it
 * built up to that point. The processor extractor also writes the physicalProcessors field, whose
 * value carries over between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Detector.DataManagement;
using SRCommon;

namespace DetectorLibrary.DetectorHandlers
{
    #region HW
    /// <summary>
    /// Handler for hardware parameters. It adds no public members of its own and works only through
    /// the handler table filled in InitHandlers.
    /// </summary>
    public class Hardware : ParamsExtractorBase
    {
        #region Device Capability (Display classes)

        /// <summary>
        /// Names of WMI display-controller properties. Each constant is both the column read from
        /// the table and the parameter name of the resulting item, so renaming one changes both.
        /// </summary>
        private const string DisplayClass = "Win32_DisplayControllerConfiguration";
        private const string BitsPerPixel = "BitsPerPixel";
        private const string ColorPlanes = "ColorPlanes";
        private const string Description = "Description";
        private const string VerticalResolution = "VerticalResolution";
        private const string HorizontalResolution = "HorizontalResolution";
        private const string RefreshRate = "RefreshRate";
        private const string DeviceEntriesInAColorTable = "DeviceEntriesInAColorTable";
        private const string VideoMode = "VideoMode";
        private const string Colors = "Colors";

        #endregion

        #region Bios (Bios classes)

        /// <summary>
        /// A WMI class can hold several BIOS instances, and this filter keeps only the primary one,
        /// so the single-row reads below see one row.
        /// </summary>
        private const string BiosClass = "Win32_BIOS";
        private const string BiosWhere = "PrimaryBIOS = true";
        /// <summary>
        /// The same string names both the WMI column and the output parameter. The three names
        /// after it are output parameter names only; their WMI column names are written inline in
        /// ExtractBiosParams.
        /// </summary>
        private const string BiosCharacteristics = "BiosCharacteristics";
        private const string BiosName = "BIOS Name";
        private const string BiosVersion = "BIOS Version";
        private const string SMBiosVersion = "SMBIOS Version";
        #endregion

        #region Computer System Properties (System classes)

        /// <summary>
        /// The class is read for its Manufacturer and Model columns, which are published under the
        /// two display names below.
        /// </summary>
        private const string ComputerSystemClass = "Win32_ComputerSystem";
        private const string ComputerMan = "Computer Manufacturer";
        private const string ComputerModel = "Computer Model";

        #endregion

        #region Physical Memory Properties (System classes)

        /// <summary>
        /// Total memory is read from the operating-system class rather than the physical-memory
        /// class. The physical-memory class is read separately, once per installed module.
        /// </summary>
        private const string OperatingSystemClass = "Win32_OperatingSystem";
        private const string PhysicalMemoryClass = "Win32_PhysicalMemory";
        private const string LogicalMem = "Win32_LogicalMemoryConfiguration";
        /// <summary>
        /// WMI reports TotalVisibleMemorySize in kilobytes, so ConvetToMbyte receives kilobytes.
        /// </summary>
        private const string MemAttr = "TotalVisibleMemorySize";
        private const string MemParam = "Total Physical Memory";
        /// <summary>
        /// Published as "1" or "0" depending on the rounded megabyte total; the threshold is in
        /// ExtractComputerRAM.
        /// </summary>
        private const string MemOver4G = "Over 4GB RAM";
        private const string NumberOfMemoryDevices = "Number Of Memory Devices";
        #endregion

        #region Processor Properties (System classes)

        /// <summary>
        /// Processor details come from this class. Its row count also sets physicalProcessors,
        /// which feeds every count item below.
        /// </summary>
        private const string WinProcessor = "Win32_Processor";
        private const string ProcessorName = "Processor Name";
        private const string ProcessorManufacturer = "Processor Manufacturer";
        private const string ProcessorDescription = "Processor Description";
        private const string ProcessorClockSpeed = "Processor Clock Speed";
        private const string AddressWidth = "Address Width";
        private const string DataWidth = "Data Width";
        private const string CPUDescription = "Description";
        private const string ExtClock = "External Clock";
        private const string SocketDesignation = "Socket Designation";
        private const string Version = "Version";
        #endregion
        #region Processor Factory Properties (System classes)

        /// <summary>
        /// A parameter name only. It is read from the ProcessorType column like the processor
        /// properties above.
        /// </summary>
        private const string ProcessorType = "Processor Type";

        #endregion

        #region StaticSound (Sound classes)

        /// <summary>
        /// One group of sound items is produced for each row of this class.
        /// </summary>
        private const string SoundClass = "Win32_SoundDevice";
        private const string SoundBlasterStatus = "Sound Blaster Status";
        private const string SoundBlasterProductName = "Sound Blaster Name";
        private const string SoundBlasterDeviceID = "Sound Blaster ID";
        private const string SoundBlasterManufacturer = "Sound Blaster Manufacturer";
        #endregion

        #region UUID (System classes)

        private const string ComputerSystemProductClass = "Win32_ComputerSystemProduct";
        /// <summary>
        /// The spelling of this value is the published parameter name and the handler key, so
        /// correcting it changes the output key.
        /// </summary>
        private const string UniversalUniqeID = "Universal Uniqe ID";
        #endregion

        #region Asset Information (System classes)

        /// <summary>
        /// Both the enclosure and the baseboard tables are consulted; the AssetTag item reports a
        /// true/false match rather than a tag value.
        /// </summary>
        private const string EnclosureClass = "Win32_SystemEnclosure";
        private const string BoardClass = "Win32_BaseBoard";
        private const string AssetTag = "Asset Tag";
        #endregion
        #region Hyper Threading (System classes)

        /// <summary>
        /// Holds "Enabled" or "Disabled", decided in ExtractProcessorsParams.
        /// </summary>
        private const string HyperThreading = "HyperThreading";
        #endregion

        #region Processors Counters (System classes)

        /// <summary>
        /// Display names of the four processor count items. The spellings are output keys.
        /// </summary>
        private const string NumbeOfProcessors = "Physical CPU's";
        private const string NumbeOfProcessorsCores = "CPU Cores";
        private const string NumbeOfCoresPerProcessor = "Cores Per CPU";
        private const string NumbeOfLogicalProcessors = "Logical CPU's";
        /// <summary>
        /// Instance state: starts as "1" and is overwritten with the Win32_Processor row count on
        /// each ExtractProcessorsParams call. It is a string and is parsed with Convert.ToInt32
        /// wherever it is multiplied.
        /// </summary>
        private string physicalProcessors = "1";

        #endregion
        /// <summary>
        /// hardware constructor
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="wmiAccess"></param>
        public Hardware(WMITableCache cache, WmiAccess wmiAccess)
            : base(cache, wmiAccess)
        {
            // Keeps the WMI accessor that ExtractComputerRAM uses for its direct single-instance
            // query, which bypasses the table cache.
            this.wmiAccess = wmiAccess;
        }

        /// <summary>
        /// initialize handlers for parameters that required connecting to another table in the input xml
        /// dictionaryEntry contains tableName as key and parameterName as value 
        /// </summary>
        protected override void InitHandlers()
        {
            // Each registration maps a (table, parameter) pair to one extractor. The key names
            // only one parameter of the group, but the extractor returns every item of that group;
            // for example, the HW/Total Physical Memory key brings back memory size, the over-4GB
            // flag and all per-slot items.
            GetParametersHandlerDlg BiosGetParamsHandlerDlg = ExtractBiosParams;
            // BIOS items belong to the OtherHW section, so the key uses OtherHW, not HW.
            tableParamHandling.Add(new DictionaryEntry("OtherHW", BiosName), BiosGetParamsHandlerDlg);

            GetParametersHandlerDlg ComputerSystemGetParamsHandlerDlg = ExtractComputerSystemParams;
            tableParamHandling.Add(new DictionaryEntry("OtherHW", ComputerMan), ComputerSystemGetParamsHandlerDlg);

            GetParametersHandlerDlg ComputerRAMGetParamsHandlerDlg = ExtractComputerRAM;
            // The RAM, processor, sound, asset and UUID keys are all under the HW table, even
            // where the extractor emits some items into other sections.
            tableParamHandling.Add(new DictionaryEntry("HW", MemParam), ComputerRAMGetParamsHandlerDlg);

            GetParametersHandlerDlg ProcessorGetParamsHandlerDlg = ExtractProcessorsParams;
            tableParamHandling.Add(new DictionaryEntry("HW", ProcessorName), ProcessorGetParamsHandlerDlg);

            GetParametersHandlerDlg SoundBlasterGetParamsHandlerDlg = ExtractSoundBlasterParams;
            tableParamHandling.Add(new DictionaryEntry("HW", SoundBlasterStatus), SoundBlasterGetParamsHandlerDlg);

            GetParametersHandlerDlg AssetGetParamsHandlerDlg = ExtractAssetParams;
            tableParamHandling.Add(new DictionaryEntry("HW", AssetTag), AssetGetParamsHandlerDlg);

            GetParametersHandlerDlg UUIDGetParamsHandlerDlg = ExtractUUIDParams;
            tableParamHandling.Add(new DictionaryEntry("HW", UniversalUniqeID), UUIDGetParamsHandlerDlg);

            GetParametersHandlerDlg DisplayGetParamsHandlerDlg = ExtractDisplayParams;
            // The display key uses BitsPerPixel, the first item that ExtractDisplayParams emits.
            tableParamHandling.Add(new DictionaryEntry("Display", BitsPerPixel), DisplayGetParamsHandlerDlg);
        }

        /// <summary>
        /// extracts BIOS parameters values and returns  list of ParamItem     
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractBiosParams()
        {
            // Builds up to four items: name, version, SMBIOS version and the translated
            // characteristics list.
            Logger.Debug("Running ExtractBiosParams(");
            List<ParamItem> paramItems = new List<ParamItem>();

            try
            {
                // Reads the primary BIOS table once; all four reads below use its single row.
                DataTable table = GetTable(BiosClass, BiosWhere, cache);
                paramItems.Add(ExtractSingleRowParam("OtherHW", BiosName, table, "Name"));
                paramItems.Add(ExtractSingleRowParam("OtherHW", BiosVersion, table, "Version"));
                paramItems.Add(ExtractSingleRowParam("OtherHW", SMBiosVersion, table, "SMBIOSBIOSVersion"));
                // Any failure while translating the characteristics is swallowed here, so the
                // three items already added are still returned and no error is logged.
                try
                {
                    string charecteristics = String.Empty;
                    // The raw value is a ';'-separated list of numeric codes. The same item object
                    // is reused and its Value replaced with text labels.
                    ParamItem BIOSCharacteristics = ExtractSingleRowParam("OtherHW", BiosCharacteristics, table, BiosCharacteristics);
                    // A null item or an empty value skips the item entirely, so no characteristics
                    // entry is published.
                    if (BIOSCharacteristics != null && !String.IsNullOrEmpty(BIOSCharacteristics.Value))
                    {
                        // Each code is looked up on its own. Codes with no case below are dropped
                        // silently, because the switch has no default branch.
                        Array Values = BIOSCharacteristics.Value.Split(new char[] { ';' });
                        foreach (String value in Values)
                        {
                            // Example: a raw value of "7;9;11" becomes "PCI supported;Plug and
                            // Play supported;BIOS upgradable (Flash);". Every label is followed by
                            // ';', including the last one.
                            switch (value)
                            {
                                case "0":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "reserved");
                                    break;
                                case "1":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "reserved");
                                    break;
                                case "2":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "unknown");
                                    break;
                                case "3":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "BIOS characteristics not supported");
                                    break;
                                case "4":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "ISA supported");
                                    break;
                                case "5":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "MCA supported");
                                    break;
                                case "6":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "EISA supported");
                                    break;
                                case "7":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "PCI supported");
                                    break;
                                case "8":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "PC Card (PCMCIA) supported");
                                    break;
                                case "9":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Plug and Play supported");
                                    break;
                                case "10":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "APM is supported");
                                    break;
                                case "11":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "BIOS upgradable (Flash)");
                                    break;
                                case "12":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "BIOS shadowing allowed");
                                    break;
                                case "13":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "VL-VESA supported");
                                    break;
                                case "14":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "ESCD support available");
                                    break;
                                case "15":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Boot from CD supported");
                                    break;
                                case "16":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Selectable boot supported");
                                    break;
                                case "17":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "BIOS ROM socketed");
                                    break;
                                case "18":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Boot from PC card (PCMCIA) supported");
                                    break;
                                case "19":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "EDD (Enhanced Disk Drive) specification supported");
                                    break;
                                case "20":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h, Japanese Floppy for NEC 9800 1.2mb (3.5, 1k b/s, 360 RPM) supported");
                                    break;
                                case "21":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h, Japanese Floppy for Toshiba 1.2mb (3.5, 360 RPM) supported");
                                    break;
                                case "22":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h, 5.25 / 360 KB floppy services supported");
                                    break;
                                case "23":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h, 5.25 /1.2MB floppy services supported");
                                    break;
                                case "24":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h 3.5 / 720 KB floppy services supported");
                                    break;
                                case "25":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 13h, 3.5 / 2.88 MB floppy services supported");
                                    break;
                                case "26":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 5h, print screen service supported");
                                    break;
                                case "27":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 9h, 8042 keyboard services supported");
                                    break;
                                case "28":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 14h, serial services supported");
                                    break;
                                case "29":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 17h, printer services supported");
                                    break;
                                case "30":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Int 10h, CGA/Mono video aervices supported");
                                    break;
                                case "31":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "NEC PC-98");
                                    break;
                                case "32":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "ACPI supported");
                                    break;
                                case "33":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "USB Legacy supported");
                                    break;
                                case "34":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "AGP supported");
                                    break;
                                case "35":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "I2O boot supported");
                                    break;
                                case "36":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "LS-120 boot supported");
                                    break;
                                case "37":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "ATAPI ZIP drive boot supported");
                                    break;
                                case "38":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "1394 boot supported");
                                    break;
                                case "39":
                                    charecteristics = String.Format("{0}{1};", charecteristics, "Smart battery supported");
                                    break;
                            }
                        }
                        // The item's Value now holds the text labels, not the codes.
                        BIOSCharacteristics.Value = charecteristics;
                        paramItems.Add(BIOSCharacteristics);
                    }
                }
                catch
                { }
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractBiosParams(", exp);
                return paramItems;
            }
        }

        /// <summary>
        /// Extracts Display parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractDisplayParams()
        {
            // Emits eight display items plus an optional Colors item derived from VideoMode.
            Logger.Debug("Running ExtractDiplayParams");
            List<ParamItem> paramItems = new List<ParamItem>();

            try
            {
                // An empty filter reads every row of the display-controller table;
                // ExtractSingleRowParam without an index takes its values from that table.
                DataTable table = GetTable(DisplayClass, string.Empty, cache);
                paramItems.Add(ExtractSingleRowParam("Display", BitsPerPixel, table, BitsPerPixel));
                paramItems.Add(ExtractSingleRowParam("Display", ColorPlanes, table, ColorPlanes));
                paramItems.Add(ExtractSingleRowParam("Display", Description, table, Description));
                paramItems.Add(ExtractSingleRowParam("Display", VerticalResolution, table, VerticalResolution));
                paramItems.Add(ExtractSingleRowParam("Display", HorizontalResolution, table, HorizontalResolution));
                paramItems.Add(ExtractSingleRowParam("Display", RefreshRate, table, RefreshRate));
                paramItems.Add(ExtractSingleRowParam("Display", DeviceEntriesInAColorTable, table, DeviceEntriesInAColorTable));
                ParamItem VideoModeParam = ExtractSingleRowParam("Display", VideoMode, table, VideoMode);
                paramItems.Add(VideoModeParam);
                // If VideoMode has no value, this line throws. The catch then returns the eight
                // items already added, including VideoMode itself.
                if (VideoModeParam.Value.Contains(","))
                    paramItems.Add(new ParamItem("Display", "Colors", VideoModeParam.Value.Split(new char[] { ',' })[1])); //remove & insert result to separate param
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractBiosParams", exp);
                return paramItems;
            }
        }



        /// <summary>
        /// Extracts Computer System parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractComputerSystemParams()
        {
            Logger.Debug("Running ExtractComputerSystemParams");
            List<ParamItem> paramItems = new List<ParamItem>();

            try
            {
                // Reads the computer-system table and publishes Manufacturer and Model under
                // OtherHW.
                DataTable table = GetTable(ComputerSystemClass, string.Empty, cache);
                paramItems.Add(ExtractSingleRowParam("OtherHW", ComputerMan, table, "Manufacturer"));
                paramItems.Add(ExtractSingleRowParam("OtherHW", ComputerModel, table, "Model"));
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractComputerSystemParams ", exp);
                return paramItems;
            }
        }
        /// <summary>
        /// Converts kilobytes to megabytes, rounded up to the next multiple of 128 MB. Dividing by
        /// 1024*128 = 131072 counts 128 MB blocks, Math.Ceiling rounds any remainder up, and
        /// multiplying by 128 gives megabytes. Example: 4,000,000 KB / 131072 = 30.52, which rounds
        /// up to 31, and 31 * 128 = 3968.
        /// </summary>
        uint ConvetToMbyte(UInt64 size)
        {
            uint rounded = 1024;
            uint rounded_8gb_mainstream_memory = 128;

            // Convert.ToUInt32 throws OverflowException if the result exceeds UInt32.MaxValue
            // megabytes; the caller's catch handles it.
            return Convert.ToUInt32(Math.Ceiling((Convert.ToDouble(size) / (rounded * rounded_8gb_mainstream_memory))) * rounded_8gb_mainstream_memory);

        }

        /// <summary>
        /// Extracts Computer System RAM parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractComputerRAM()
        {
            // Works in two stages, each with its own try. If the first stage fails, the method
            // returns before the per-slot stage runs.
            Logger.Debug("Running ExtractComputerRAM");
            List<ParamItem> paramItems = new List<ParamItem>();
            try
            {
                ArrayList listOfProps = new ArrayList();
                listOfProps.Add(MemAttr);
                // Queries WMI directly for one property of the single operating-system instance.
                // The result is a list of DictionaryEntry pairs, and index 0 is the only requested
                // property.
                ArrayList val = wmiAccess.GetInfoFromSingleInstance(OperatingSystemClass, listOfProps);
                DictionaryEntry dicAttr = (DictionaryEntry)val[0];
                // The unboxing cast only succeeds if the value is a boxed UInt64. Any other boxed
                // type throws InvalidCastException, which sends the method to the early return.
                UInt64 totalMemInKB = (UInt64)dicAttr.Value;
                uint totalMemMB = ConvetToMbyte(totalMemInKB);
                paramItems.Add(new ParamItem("HW", MemParam, totalMemMB.ToString()));
                // The flag is set from the rounded figure, so 3968 MB yields "1" and 3456 MB
                // yields "0". Exactly 3500 MB would also yield "1".
                if (totalMemMB >= 3500)
                    paramItems.Add(new ParamItem("HW", MemOver4G, "1"));
                else
                    paramItems.Add(new ParamItem("HW", MemOver4G, "0"));
            }
            catch (Exception exp)
            {

                Logger.Error("Failed to ExtractComputerRAM", exp);
                return paramItems;

            }
            Logger.Debug("Extract Phisical Memory");
            try
            {
                // One row per installed memory module. The count item is published before the
                // per-slot items, so it is present even if a slot read fails partway.
                DataTable table = GetTable(PhysicalMemoryClass, string.Empty, cache);
                
                paramItems.Add(new ParamItem("HW", NumberOfMemoryDevices, table.Rows.Count.ToString()));
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    // Row i is published as group MemorySlotSection{i}, starting at 0, with nine
                    // properties per slot. Parameter names match their column names.
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "MemoryType", table, "MemoryType", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "BankLabel", table, "BankLabel", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "Capacity", table, "Capacity", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "DeviceLocator", table, "DeviceLocator", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "PositionInRow", table, "PositionInRow", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "Speed", table, "Speed", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "TotalWidth", table, "TotalWidth", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "DataWidth", table, "DataWidth", i));
                    paramItems.Add(ExtractSingleRowParam("MemorySlotSection" + i.ToString(), "Status", table, "Status", i));
                }
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractComputerRAM", exp);
                return paramItems;
            }
        }
        /// <summary>
        /// Extracts Processors parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractProcessorsParams()
        {
            // Publishes the descriptive processor items, then the hyper-threading status and the
            // four count items. The counts come from one of three paths chosen by OS major version
            // and by whether a core count was found.
            Logger.Debug("Running ExtractProcessorsParams");
            List<ParamItem> paramItems = new List<ParamItem>();
            // The local defaults "1", "1" and "Disabled" are kept whenever the paths below do not
            // overwrite them.
            String physical = "1";
            String total = "1";
            String HyperthreadingStatus = "Disabled";
            try
            {
                // The cache is indexed directly to count rows before GetTable is called. The row
                // count, not any reported value, becomes the physical-processor figure.
                DataTable table = cache[WinProcessor];
                physicalProcessors = table.Rows.Count.ToString();
                table = GetTable(WinProcessor, string.Empty, cache);
                
                paramItems.Add(ExtractSingleRowParam("HW", ProcessorName, table, "Name"));
                // Kept in a variable because the older-OS path compares its value to choose
                // whether to run the external tool.
                ParamItem manufacturer = ExtractSingleRowParam("OtherHW", ProcessorManufacturer, table, "Manufacturer");
                paramItems.Add(manufacturer);
                paramItems.Add(ExtractSingleRowParam("HW", ProcessorClockSpeed, table, "MaxClockSpeed"));
                paramItems.Add(ExtractSingleRowParam("HW", AddressWidth, table, "AddressWidth"));
                paramItems.Add(ExtractSingleRowParam("HW", DataWidth, table, "DataWidth"));
                paramItems.Add(ExtractSingleRowParam("HW", Description, table, "Description"));
                paramItems.Add(ExtractSingleRowParam("HW", ExtClock, table, "ExtClock"));
                paramItems.Add(ExtractSingleRowParam("HW", SocketDesignation, table, "SocketDesignation"));
                paramItems.Add(ExtractSingleRowParam("HW", Version, table, "Version"));
                paramItems.Add(ExtractSingleRowParam("HW", ProcessorType, table, "ProcessorType"));
                // Major version 6 or later takes its counts from the NumberOfCores and
                // NumberOfLogicalProcessors columns. Lower versions fall back to the external tool
                // or to dividing the row count.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    ParamItem coresPerCPU = ExtractSingleRowParam("HW", NumbeOfCoresPerProcessor, table, "NumberOfCores");
                    ParamItem logicalPerCPU = ExtractSingleRowParam("HW", NumbeOfLogicalProcessors, table, "NumberOfLogicalProcessors");
                    // More logical processors than cores per CPU means hyper-threading. Example: 4
                    // cores and 8 logical gives "Enabled"; 4 and 4 gives "Disabled".
                    if (Convert.ToInt32(coresPerCPU.Value) < Convert.ToInt32(logicalPerCPU.Value))
                        HyperthreadingStatus = "Enabled";
                    paramItems.Add(new ParamItem("HW", HyperThreading, HyperthreadingStatus));
                    paramItems.Add(new ParamItem("HW", NumbeOfProcessors, physicalProcessors));
                    // Totals are per-CPU values multiplied by the row count. With 2 rows, 4 cores
                    // and 8 logical per CPU, CPU Cores is "8" and Logical CPU's is "16", while
                    // Cores Per CPU stays at the per-CPU "4".
                    paramItems.Add(new ParamItem("HW", NumbeOfProcessorsCores, (Convert.ToInt32(physicalProcessors) * Convert.ToInt32(coresPerCPU.Value)).ToString()));
                    paramItems.Add(new ParamItem("HW", NumbeOfCoresPerProcessor, coresPerCPU.Value));
                    paramItems.Add(new ParamItem("HW", NumbeOfLogicalProcessors, (Convert.ToInt32(physicalProcessors) * Convert.ToInt32(logicalPerCPU.Value)).ToString()));
                 }
                else
               {
                    ParamItem coresPerCPU = ExtractSingleRowParam("HW", NumbeOfCoresPerProcessor, table, "NumberOfCores");
                    // The external tool runs only when the manufacturer string matches exactly.
                    // For any other value, HyperthreadingStatus stays "Disabled" and physical
                    // stays "1".
                    if (manufacturer.Value == "GenuineIntel")
                    {
                        ExecutionHandler exec = new ExecutionHandler();
                        string response = exec.ActivateProcess("cpu.exe", "");
                        // Lines are normalized by turning CRLF into '^' and splitting on it, so
                        // each output line is scanned separately.
                        string[] parts = response.Replace("\r\n", "^").Split(new char[] { '^' });

                        foreach (string part in parts)
                        {
                            if (part.IndexOf("Hyper-Threading Technology: Enabled") >= 0)
                            {
                                HyperthreadingStatus = "Enabled";
                            }
                            if (part.IndexOf("Physical processors:") >= 0)
                            {
                                // Takes the text after the first ':' on the matching line as the
                                // physical count. It is used only in the no-core-count branch
                                // below.
                                physical = part.Split(new char[] { ':' })[1];
                            }

                        }
                    }
                    paramItems.Add(new ParamItem("HW", HyperThreading, HyperthreadingStatus));
                    // When a core count item exists, totals come from the row count; the tool's
                    // physical value is not used here.
                    if (coresPerCPU != null)
                    {
                        total = (Convert.ToInt32(physicalProcessors) * Convert.ToInt32(coresPerCPU.Value)).ToString();
                        paramItems.Add(coresPerCPU);
                        paramItems.Add(new ParamItem("HW", NumbeOfProcessors, physicalProcessors));
                        paramItems.Add(new ParamItem("HW", NumbeOfProcessorsCores, total));
                        if (HyperthreadingStatus == "Enabled")
                            paramItems.Add(new ParamItem("HW", NumbeOfLogicalProcessors, (Convert.ToInt32(physicalProcessors) * 2 * Convert.ToInt32(coresPerCPU.Value)).ToString()));
                        else
                            paramItems.Add(new ParamItem("HW", NumbeOfLogicalProcessors, (Convert.ToInt32(physicalProcessors) * Convert.ToInt32(coresPerCPU.Value)).ToString()));
                    }
                    else
                    {
                        // Without a core count, the row count is treated as logical processors and
                        // halved when hyper-threading is on. Integer division rounds down, so 3
                        // rows gives 1.
                        if (HyperthreadingStatus == "Enabled")
                            total = (Convert.ToInt32(physicalProcessors) / 2).ToString();
                        else
                            total = physicalProcessors;


                        // Cores per CPU is total divided by the tool's physical count. Example: 4
                        // rows, hyper-threading on and physical "2" give total 2, Cores Per CPU
                        // "1" and Logical CPU's "4". A physical value of 0 throws
                        // DivideByZeroException, which the catch handles.
                        String coresPerCPUStr = (Convert.ToInt32(total) / Convert.ToInt32(physical)).ToString();
                        paramItems.Add(new ParamItem("HW", HyperThreading, HyperthreadingStatus));
                        paramItems.Add(new ParamItem("HW", NumbeOfProcessors, physical));
                        paramItems.Add(new ParamItem("HW", NumbeOfProcessorsCores, total));
                        paramItems.Add(new ParamItem("HW", NumbeOfCoresPerProcessor, coresPerCPUStr));
                        paramItems.Add(new ParamItem("HW", NumbeOfLogicalProcessors, physicalProcessors));
                    }
                }
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractProcessorsParams", exp);
                return paramItems;
            }
        }

       
        /// <summary>
        /// Extracts SoundBlaster parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractSoundBlasterParams()
        {
            // Emits one group of four items for each sound device row, plus an HW-section status
            // item on every pass.
            Logger.Debug("Running ExtractSoundBlasterParams");
            List<ParamItem> paramItems = new List<ParamItem>();

            try
            {
                // The counter starts at 1 for group names SoundBlaster1, SoundBlaster2, and so on,
                // while count - 1 is the zero-based row index passed to ExtractSingleRowParam.
                int count = 1;
                DataTable table = GetTable(SoundClass, string.Empty, cache);
                foreach (DataRow row in table.Rows)
                {
                    // No row index is passed here, unlike the per-device reads that follow.
                    paramItems.Add(ExtractSingleRowParam("HW", SoundBlasterStatus, table, "Status"));
                    paramItems.Add(ExtractSingleRowParam("SoundBlaster" + count.ToString(), SoundBlasterStatus, table, "Status", count - 1));
                    paramItems.Add(ExtractSingleRowParam("SoundBlaster" + count.ToString(), SoundBlasterProductName, table, "ProductName", count - 1));
                    paramItems.Add(ExtractSingleRowParam("SoundBlaster" + count.ToString(), SoundBlasterDeviceID, table, "DeviceID", count - 1));
                    paramItems.Add(ExtractSingleRowParam("SoundBlaster" + count.ToString(), SoundBlasterManufacturer, table, "Manufacturer", count - 1));
                    count++;
                }


                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractSoundBlasterParams ", exp);
                return paramItems;
            }
        }
        /// <summary>
        /// extracts Asset parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractAssetParams()
        {
            // Produces one OtherHW AssetTag item whose value is "true" or "false". It is added
            // only after both tables have been read, so any failure returns an empty list.
            Logger.Debug("Running ExtractAssetParams");
            List<ParamItem> paramItems = new List<ParamItem>();
            
            try
            {
                // The enclosure table supplies SMBIOSAssetTag, and the baseboard table supplies
                // Manufacturer under the same parameter name. Both items are used only for the
                // test below and are not published.
                DataTable table = GetTable(EnclosureClass, string.Empty, cache);
                ParamItem encloseAsset = ExtractSingleRowParam("OtherHW", AssetTag, table, "SMBIOSAssetTag");
                table = GetTable(BoardClass, string.Empty, cache);
                ParamItem boardAsset = ExtractSingleRowParam("OtherHW", AssetTag, table, "Manufacturer");
                // The result is "true" if either value contains the substring, which is
                // case-sensitive; otherwise it is "false". A null Value throws and falls to the
                // catch.
                if (encloseAsset.Value.ToString().Contains("VR_") ||
                    boardAsset.Value.ToString().Contains("VR_"))
                    paramItems.Add(new ParamItem("OtherHW", AssetTag, "true"));
                else
                    paramItems.Add(new ParamItem("OtherHW", AssetTag, "false"));
                return paramItems;
            }
            catch (Exception exp)
            {
                Logger.Error("Failed to ExtractAssetParams ", exp);
                return paramItems;
            }
        }

        
        /// <summary>
        /// Extracts UUID parameters values and returns  list of ParamItem
        /// </summary>
        /// <returns></returns>
        private List<ParamItem> ExtractUUIDParams()
        {
            // Publishes the single UUID column of the computer-system product table as an HW item.
            Logger.Debug("Running ExtractUUIDParams ");
            List<ParamItem> paramItems = new List<ParamItem>();

            try
            {
                DataTable table = GetTable(ComputerSystemProductClass, string.Empty, cache);
                paramItems.Add(ExtractSingleRowParam("HW", UniversalUniqeID, table, "UUID"));
                return paramItems;

            }
            catch (Exception exp)
            {

                Logger.Error("Failed to ExtractUUIDParams", exp);
                return paramItems;
            }
        }



    }
    #endregion
}
