using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Data;
using Detector.DataManagement;
using System.Collections.Generic;
using System.IO;
using SRCommon;

namespace DetectorLibrary.DetectorHandlers
{
    public class Disk : ParamsExtractorBase
    {
        #region Fields

        private string osVer = string.Empty;

        private const string DiskDriveClass = "Win32_DiskDrive";
        private const string LogicalDriveClass = "Win32_LogicalDisk";

        private const string MediaType = "Fixed hard disk media";

        private const string PartitionType ="Partition Type";

        #endregion

        public Disk(WMITableCache cache, WmiAccess wmiAccess) : base(cache, wmiAccess)
        {
            this.wmiAccess = wmiAccess;
            osVer = string.Format("{0}.{1}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
            Logger.Debug(string.Format("Operating System Vertion = {0}",osVer));
        }

        protected override void InitHandlers()
        {
            GetParametersHandlerDlg CheckDvdDlg = new GetParametersHandlerDlg(CheckDVD);

            // CheckDVD serves only the Disk/DVD table entry; the other parameters come from
            // ExtractAllMisc.
            tableParamHandling.Add(new DictionaryEntry("Disk", "DVD"), CheckDvdDlg);

            otherHandler = ExtractAllMisc;
        }

        #region Extract Methods

        private List<ParamItem> ExtractAllMisc()
        {
            // Extracts multiple or calculated parameters that does not fit into one single row parameter scheme

            List<ParamItem> paramList = new List<ParamItem>();

            Logger.Debug("Running ExtractAllMisc");
            try
            {
                // Major.minor "5.0" is the only version that gets the diskpart primary partition
                // check; the association extractor skips its primary rows there.
                if (osVer == "5.0")
                    paramList.AddRange(ExtractPrimaryPartition());
                // Each extractor catches its own errors, so one failing still lets the others add
                // their rows.
                paramList.AddRange(ExctractDiskDriveTable());
                paramList.AddRange(ExctractLogicalDiskTable());
                paramList.AddRange(ExtractDiskLogicalAssoc());
                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to ExtractAllMisc ", Exp);
                return paramList;
            }
        }

        private List<ParamItem> ExctractDiskDriveTable()
        {
            // Win32_DiskDrive class
            // Section: Disk (1..N)
            // Every disk section has its own index taken from the disk table Index field

            List<ParamItem> paramList = new List<ParamItem>();            
            Logger.Debug("Running ExctractDiskDriveTable");
            try
            {
                DataTable DiskDriveTable = cache[DiskDriveClass];

                int diskCount = 0;
                string allDisks = "";
                ulong totalStorage = 0;

                // Go over all rows
                foreach (DataRow row in DiskDriveTable.Rows)
                {
                    // Is this a disk and not a flash drive ?
                    if (row["MediaType"].ToString().Replace("\t", " ") == MediaType)
                    {
                        string size = SizeConvert(row["Size"].ToString());
                        // A non-numeric Index throws and the outer catch drops every remaining
                        // disk together with the summary rows.
                        int index = int.Parse(row["Index"].ToString());
                        string section = "Disk" + index.ToString();
                        paramList.Add(new ParamItem(section, "Disk Model", row["Model"].ToString()));
                        paramList.Add(new ParamItem(section, "Interface Type", row["InterfaceType"].ToString()));
                        paramList.Add(new ParamItem(section, "Size ", size));
                        paramList.Add(new ParamItem(section, "Partitions", row["Partitions"].ToString()));
                        diskCount++;
                        // Each index is followed by ";", so two disks give "0;1;" and no disk
                        // gives an empty string.
                        allDisks = allDisks + index.ToString() + ";";
                        try
                        {
                            // The WMI Size column is boxed as ulong; the cast fails when the value
                            // is DBNull or another type, and that disk is then left out of the
                            // total while still being counted.
                            totalStorage = totalStorage + (ulong)row["Size"];
                        }
                        catch
                        {
                            Logger.Warn("Cannot add disk size");
                        }
                    }
                }

                paramList.Add(new ParamItem("Disk", "Disk IDs", allDisks));
                // The cast to long is needed for the size formatter; a total above long.MaxValue
                // would turn negative.
                paramList.Add(new ParamItem("Disk", "Total Storage", SizeConvert((long)totalStorage)));
                paramList.Add(new ParamItem("Disk", "Number of Disks", diskCount.ToString()));

                Logger.Debug("ExctractDiskDriveTable");
                return paramList;
            }

            catch (Exception Exp)
            {
                Logger.Error("Failed to ExctractDiskDriveTable ", Exp);
                return paramList;
            }
        }

        private List<ParamItem> ExctractLogicalDiskTable()
        {
            // Win32_LogicalDisk class
            // This is a Disk Drive Partition containing the OS, User profile and so
            // Section: Disk (1..N)
            // Every disk section has its own index taken from the disk table Index field


            List<ParamItem> paramList = new List<ParamItem>();
            Logger.Debug("Running ExctractLogicalDiskTable");
            try
            {
                DataTable LogicalDiskTable = cache[LogicalDriveClass];
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");

                string DrivesLetters = "";
                string cdDrivesLetters = "";

                string partitionDrives = string.Empty;
                string networkDrives = string.Empty;

                // Go over rows
                foreach (DataRow row in LogicalDiskTable.Rows)
                {
                    string driveLetter = row["Name"].ToString().Replace(":", "");

                    // partition type 3 and 4
                    // 3 = partition drives
                    // 4 = network connected drives
                    // 5 = CD Rom (no extra info available)
                    if (row["DriveType"].ToString() == "3" || row["DriveType"].ToString() == "4" || row["DriveType"].ToString() == "5")
                    {

                        paramList.Add(new ParamItem(driveLetter, "Description ", row["Description"].ToString()));
                        paramList.Add(new ParamItem(driveLetter, "Media Type", row["MediaType"].ToString()));
                        paramList.Add(new ParamItem(driveLetter, "Name", row["VolumeName"].ToString()));
                        paramList.Add(new ParamItem(driveLetter, "Partitions Drive letter", driveLetter + ":"));

                        // get the disk type and location
                        if (row["DriveType"].ToString() == "3" || row["DriveType"].ToString() == "4")
                        {
                            paramList.Add(new ParamItem(driveLetter, "Free Space", SizeConvert(row["FreeSpace"].ToString())));
                            paramList.Add(new ParamItem(driveLetter, "Size", SizeConvert(row["Size"].ToString())));
                            paramList.Add(new ParamItem(driveLetter, "File System", row["FileSystem"].ToString()));

						// Passes the name with its colon, e.g. "C:", which fsutil expects; an
						// empty result means no cluster size could be read, and the row is then
						// omitted.
						var clusterSize = GetPartitionClusterSize(row["Name"].ToString());
						if (clusterSize != string.Empty) {
							paramList.Add(new ParamItem(driveLetter, "Cluster Size", clusterSize));
						}

						if (row["DriveType"].ToString() == "4")
                            {
                                paramList.Add(new ParamItem(driveLetter, "ProviderName", row["ProviderName"].ToString()));
                                networkDrives = networkDrives + driveLetter + ":";
                            }
                            else
                                partitionDrives = partitionDrives + driveLetter + ":";

                            // SystemDrive holds the form "C:", so the letter needs its colon back
                            // before comparing.
                            if (driveLetter + ":" == systemDrive)
                            {
                                paramList.Add(new ParamItem("System Partition", "Free Space", SizeConvert(row["FreeSpace"].ToString())));
                                paramList.Add(new ParamItem("System Partition", "Size", SizeConvert(row["Size"].ToString())));
                                paramList.Add(new ParamItem("System Partition", "Partitions Drive letter", systemDrive));
                                paramList.Add(new ParamItem("System Partition", "Name", row["VolumeName"].ToString()));
                            }
                        }
                        else if (row["DriveType"].ToString() == "5")
                        {
                            cdDrivesLetters = cdDrivesLetters + driveLetter + ":";
                        }

                        // DeviceID keeps the colon, so letters come out joined, e.g. "C:D:E:".
                        DrivesLetters += row["DeviceID"].ToString();

                    }
                }

                paramList.Add(new ParamItem("Disk", "Partition Drives", partitionDrives));
                paramList.Add(new ParamItem("Disk", "Network Drives", networkDrives));
                paramList.Add(new ParamItem("Disk", "CD Drives", cdDrivesLetters));
                paramList.Add(new ParamItem("Disk", "DriveLetters", DrivesLetters));

                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to ExctractLogicalDiskTable ", Exp);
                return paramList;
            }
        }

        private List<ParamItem> ExtractDiskLogicalAssoc()
        {
            // Win32_DiskDrive -> Win32_DiskPartition -> Win32_LogicalDisk
            //            |->  Win32_DiskPartition -> Win32_LogicalDisk
            //                       |-> Win32_LogicalDisk
            // In code we want to order these hierarchy for easier querying. 

            // Section: Disk (1..N)
            // SubSection: Partition (1..N)

            List<ParamItem> paramList = new List<ParamItem>();

            Logger.Debug("Running ExtractDiskLogicalAssoc");
            try
            {
                DataTable DiskPartitionTable = wmiAccess.GetDisksConnections(cache["Win32_DiskPartition"]);
                DataView diskPartitionView = new DataView(DiskPartitionTable);
                // Sorting by DiskIndex keeps all partitions of one disk together, which the
                // grouping below needs to flush each disk once. The sort is on text, so "10" comes
                // before "2", but the grouping still holds.
                diskPartitionView.Sort = "[DiskIndex] ASC";
                string oldDiskIndex = "";
                int count = 0;
                string allPartitionsDrives = "";
                string sectionSubSection = "";
                string currentDriveLetter = "";
                int primaryPartitionCount = 0;

                for (IEnumerator ie = diskPartitionView.GetEnumerator(); ie.MoveNext();)
                {

                    currentDriveLetter = ((DataRowView)ie.Current)[("DriveLetter")].ToString();

                    // save all drives on one disk
                    if ((oldDiskIndex == ((DataRowView)ie.Current)[("DiskIndex")].ToString()) && oldDiskIndex.Length > 0)
                    {
                        allPartitionsDrives += currentDriveLetter;
                    }
                    else
                    {
                        if (oldDiskIndex.Length > 0)
                        {
                            // Flushes the drive list of the disk just finished before starting the
                            // next.
                            paramList.Add(new ParamItem("Disk" + oldDiskIndex, "Partition Drives", allPartitionsDrives));
                        }
                        // The partition counter restarts for each new disk, so partitions are
                        // numbered from 0 within a disk.
                        if (oldDiskIndex != ((DataRowView)ie.Current)[("DiskIndex")].ToString())
                            count = 0;
                        oldDiskIndex = ((DataRowView)ie.Current)[("DiskIndex")].ToString();
                        allPartitionsDrives = ((DataRowView)ie.Current)[("DriveLetter")].ToString();
                    }

                    // set the new partition section and subsection
                    sectionSubSection = string.Format("{0} #{1}, Partition #{2}", "Disk", oldDiskIndex, count.ToString());

                    // XP is not supported for this command and there is no reg key. 
                    // win7 OS minor version 0 and OS major version 6 - vista = 1
                    if (osVer != "5.0")
                    {
                        paramList.Add(new ParamItem(sectionSubSection, "Partition Primary", ((DataRowView)ie.Current)[("PrimaryPartition")].ToString()));

                        // The first partition is a primary partition, we want to see if we have more good candidates
                        if (oldDiskIndex == "0" &
                            ((DataRowView)ie.Current)[("PrimaryPartition")].ToString() == "True")
                            primaryPartitionCount++;

                    }

                    // marking the boot option
                    string Active = ((DataRowView)ie.Current)[("BootPartition")].ToString();
                    // A missing boot flag is reported as "False" so every partition has an Active
                    // value.
                    if (Active == string.Empty)
                        Active = "False";
                    paramList.Add(new ParamItem(sectionSubSection, "Partition Active", Active));
                    paramList.Add(new ParamItem(sectionSubSection, "Partition Letter", currentDriveLetter));
                    // Links the drive letter section back to its disk/partition section; a
                    // partition with no letter yields a section with an empty name.
                    paramList.Add(new ParamItem(currentDriveLetter.Replace(":",""), "Partition Location", sectionSubSection));

                    count++;
                }

                // The last disk is never flushed inside the loop, so it is added here; no
                // partitions means no Disk rows.
                if (oldDiskIndex.Length > 0)
                {
                    paramList.Add(new ParamItem("Disk" + oldDiskIndex, "Partition Drives", allPartitionsDrives));
                }

                // XP is not supported for this command and there is no reg key. 
                // win7 OS minor version 0 and OS major version 6 - vista = 1
                if (osVer != "5.0")
                    if (primaryPartitionCount > 1)
                        paramList.Add(new ParamItem("Disk", "More Than One Primary Partition", "True"));
                    else
                        paramList.Add(new ParamItem("Disk", "More Than One Primary Partition", "False"));

                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to ExtractDiskLogicalAssoc ", Exp);
                return paramList;
            }
        }

        private string GetPartitionClusterSize(string driveLetter) {
            Logger.Debug(string.Format("Extract partition {0} cluster size", driveLetter));
            ExecutionHandler eh = new ExecutionHandler();
            try {				

				string fsutilLocation = Environment.ExpandEnvironmentVariables(@"%windir%\System32\fsutil.exe");
				var result = eh.ActivateProcess(fsutilLocation, $"fsinfo ntfsinfo {driveLetter}");
				// Takes the whole line holding "Bytes Per Cluster" up to the next newline; with no
				// match, matches[0] throws and the method returns an empty string.
				Regex rx = new Regex(@"\n[^\n]*Bytes Per Cluster :?[^\n]*");
				MatchCollection matches = rx.Matches(result);
				string clusterSizeLine = matches[0].Value.ToString();
				clusterSizeLine = clusterSizeLine.Replace("\r", "");
				// A trailing "(...)" part is cut along with the character before it, so the number
				// is the last space-separated word of what remains.
				int suffixIndex = clusterSizeLine.IndexOf("(");
				if (suffixIndex > -1) {
					clusterSizeLine = clusterSizeLine.Substring(0, suffixIndex - 1).Trim();
				}
				// With no space left, LastIndexOf returns -1 and Substring(-1) throws, ending in
				// an empty string.
				int numberStartIndex = clusterSizeLine.LastIndexOf(" ");
				string numberOfBytes = clusterSizeLine.Substring(numberStartIndex).Trim();

				return numberOfBytes;
            }
			catch {
				return string.Empty;
			}
        }
        
        private List<ParamItem> ExtractPrimaryPartition()
        {
            // This is to activate the disk part utility and see if we have more than one primary partition.
            // This is used for the XP versions since XP does not support its version of the fsutil utility and does not provide the
            // primary and active flags for every disk drive. 
            // Currently we only one check out for more than one primary partition. 

            Logger.Debug("ExtractPrimaryPartition");
            List<ParamItem> paramList = new List<ParamItem>();
            ExecutionHandler eh = new ExecutionHandler();
            // The script file lives in the Temp folder under a fixed name, so concurrent runs
            // share it.
            string dpTXTInputFile = string.Format("{0}\\primary.txt", Environment.GetEnvironmentVariable("Temp"));
            string dpLocation = string.Format("{0}\\system32\\diskpart.exe", Environment.GetEnvironmentVariable("windir"));

            // Falls back to the bare name so the process search path is used when the system32
            // copy is absent.
            if (!File.Exists(dpLocation))
                dpLocation = "diskpart.exe";

            try
            {
                // Only disk 0 is listed; partition numbers below refer to it alone.
                string dpScript = "Select disk 0 \r\n List Partition";

                // Create the TXT input file for the diskpart util execution
                StreamWriter fs = File.CreateText(dpTXTInputFile);
                fs.Write(dpScript);
                fs.Close();

                // Activate the command
                string result = eh.ActivateProcess(dpLocation, string.Format("/s \"{0}\"", dpTXTInputFile));

                // Delete the script
                File.Delete(dpTXTInputFile);
				
				// Counts output lines for a partition whose type column reads "Primary", preceded
				// by two spaces.
				Regex rx = new Regex(@"\n[^\n]*Partition ?[^\n]*  Primary ");
                MatchCollection matches = rx.Matches(result);
                if (matches.Count > 0)
                {
                    for (int i = 0; i < matches.Count; i++)
                    {
                        // Each match adds an entry numbered in match order, which can differ from
                        // diskpart's own partition numbers.
                        paramList.Add(new ParamItem(string.Format("{0} #0, Partition #{1}", "Disk", i), "Partition Primary", "True"));
                    }
                }
                if (matches.Count > 1)
                    paramList.Add(new ParamItem("Disk", "More Than One Primary Partition", "True"));
                else
                    paramList.Add(new ParamItem("Disk", "More Than One Primary Partition", "False"));

                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to ExtractPrimaryPartition ", Exp);
                return paramList;
            }
        }

        private List<ParamItem> CheckDVD()
        {
            List<ParamItem> paramList = new List<ParamItem>();

            Logger.Debug("Running CheckDVD");
            try
            {
                DataTable QueryResultTable = cache["Win32_CDROMDrive"];
                Logger.Debug("Got DVD table");
                string DVDString = "";
                string CDMediaType = "";

                foreach (DataRow row in QueryResultTable.Rows)
                {
                    // ID and name are joined so "DVD" in either one counts; no drives gives "No".
                    DVDString = DVDString + row["DeviceID"].ToString() + row["Name"].ToString();
                    CDMediaType += row["MediaType"].ToString();
                }


                if (!(DVDString.IndexOf("DVD") == -1))
                    DVDString = "Yes";
                else
                    DVDString = "No";

                paramList.Add(new ParamItem("Disk", "DVD", DVDString));


                // If I did my research correctly there is no Win32 class for differentiating between DVD+\-Rs
                if (!(CDMediaType.IndexOf("Write") == -1))
                    CDMediaType = "Supports Writing";
                else
                    CDMediaType = "Read Only";
                paramList.Add(new ParamItem("Disk", "CD\\DVD Type", CDMediaType));

                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to CheckDVD ", Exp);
                return paramList;
            }
        }

        private List<ParamItem> ExtractDynamicDisk(string section, string paramName)
        {
            // This information is taken from a hidden utiltiy - No WMI class. 
            // After activating the dmdiag utility, we parse the output to find out if there any dynamic disks. 
            // An example of the start of the ouput is as follows:
            /*
            ---------- Dynamic Disk Information -----------



               Harddisk   0 : Basic Disk
               Harddisk   1 : Basic Disk
               Harddisk   2 : Basic Disk
               Harddisk   3 : Basic Disk


               LDM Volume Information 

                  Type                  Name                 Status
                 ======================================================
                  Volume               \\?\Volume{a035d30e}    Healthy
            */

            Logger.Debug("ExtractDynamicDisk");
            List<ParamItem> paramList = new List<ParamItem>();
            ExecutionHandler eh = new ExecutionHandler();
            try
            {
                string result = eh.ActivateProcess("dmdiag.exe", "-v");

                // This is true only if we have some dynamic disk. 
                int dynamicDiskIndex = result.IndexOf("---------- Dynamic Disk Information -----------");
                if (dynamicDiskIndex > -1)
                {
                    // This the first section of "Dynamic disk information", which should only contain information for dynamic disks. 
                    string dynamicDiskString1 = result.Substring(dynamicDiskIndex, result.IndexOf("LDM Volume Information ", dynamicDiskIndex) - dynamicDiskIndex);

                    string[] dynamicDiskStringArray1 = dynamicDiskString1.Replace("\r\n", "^").Split('^');

                    // The dynamic disk information starts from the 8th row of the string. 
                    // Example for a line containing dynamic disk info: "   Harddisk   1 : Dynamic Disk"         
                    // In the array the 7th index is an empty string. The bound check to see if we've reached the end of the
                    // valid info will be done by comparing the index (which holds the number of the row in the output) to the length of the array
                    for (int i = 6; i < dynamicDiskStringArray1.Length; i++)
                    {
                        if (dynamicDiskStringArray1[i] != string.Empty)
                        {
                            // Check to see if we're dealing with a valid row, containing "Harddisk" instead of something else. 
                            if (dynamicDiskStringArray1[i].IndexOf("Harddisk") != -1)
                            {
                                // Only one character after "Harddisk" is taken, which in the
                                // sample output is a space before the padded number, so the form
                                // of the disk number depends on the exact spacing.
                                string disk = dynamicDiskStringArray1[i].Substring(dynamicDiskStringArray1[i].IndexOf("Harddisk") + 8, 1);
                                paramList.Add(new ParamItem("Disk" + disk, "Dynamic", "Yes"));
                            }
                        }
                    }

                    // The search restarts at the start of the output; the first hit follows the
                    // dynamic header in the sample layout.
                    dynamicDiskIndex = result.IndexOf("LDM Volume Information ");
                    // This is the second section of "Dynamic disk Information", taking place only if we have dynamic disks. 
                    string dynamicDiskString2 = result.Substring(dynamicDiskIndex, result.IndexOf("\r\n\r\n---", dynamicDiskIndex) - dynamicDiskIndex);

                    string[] dynamicDiskStringArray2 = dynamicDiskString2.Replace("\r\n", "^").Split('^');

                    //Example for a line containing LDM volume information: "  Volume               \\?\Volume{a035d30e}    Healthy"
                    for (int i = 5; i < dynamicDiskStringArray2.Length; i++)
                    {
                        if (dynamicDiskStringArray2[i] != string.Empty)
                        {
                            // We're taking the third section of each row, which contains the partition type as specified below: 
                            // Volume, 
                            // Mirror, Stripe, RAID-5 
                            // Mirror (Layered), Stripe (Layered), Spanning (Layered), RAID-5 (Layered)
                            // Volume Set
                            // Soft-Partition
                            // Clone
                            // Snapshot
                            // Cached

                            //Verify a valid row
                            string[] partitionTypeArray = dynamicDiskStringArray2[i].Replace("  ", "!").Split('!');

                            if (partitionTypeArray.Length > 3)
                                paramList.Add(new ParamItem(partitionTypeArray[3].Replace(":", ""), PartitionType, partitionTypeArray[2]));
                        }
                    }
                }
                return paramList;
            }
            catch (Exception Exp)
            {
                Logger.Error("Failed to ExtractDynamicDisk ", Exp);
                return paramList;
            }
        }

        private string SizeConvert(string size)
        {
            try
            {
                // Empty or non-numeric text from a WMI column (such as a null Size on an empty
                // drive) throws here and ends as an empty string, not "0.0".
                return SizeConvert(Convert.ToInt64(size));
            }
            catch
            {
                Logger.Warn("Cannot convert size to long");
                return String.Empty;
            }
        }

        private string SizeConvert(long size)
        {
            try
            {
                // Size in tenths of a GiB (1073741824 bytes), then a point before the last digit;
                // e.g. 536870912000 * 10 / 1073741824 = 5000 gives "500.0". A value under 0.1 GiB
                // gives "0", and inserting at index 0 makes ".0"; a negative single-digit result
                // gives "-.5" style text.
                long Ret = size * 10 / 1073741824;
                string strRet = Ret.ToString();
                // A size above long.MaxValue / 10 overflows before the division and, unchecked,
                // yields a wrong or negative number rather than an exception.
                return strRet.Insert(strRet.Length - 1, ".");
            }
            catch
            {
                Logger.Error("Cannot convert size to GB");
                return size.ToString();
            }
        }

        #endregion

    }
}
