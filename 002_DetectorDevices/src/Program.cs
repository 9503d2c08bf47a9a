/*
 * Runs a shell detector script on a remote machine over SSH and turns its output into a parameter
 * table stored as a local XML file. Main hands the command-line arguments to CmdLineMode and turns
 * its return value into the process exit code. CmdLineMode opens SSH and SFTP sessions, uses a
 * remote copy of the script or uploads the local one, runs it in the background and writes its
 * output to current.xml next to the executable. It then loads that file into an ExtractedParamsDS,
 * stamps the execution GUID into it through InsertParam and writes it back.
 */
using System;
using System.IO;
using System.Reflection;

using Detector.DataManagement;

using Renci.SshNet;

using SRCommon;

namespace DetectorDevices
{
    class Program
    {
        const string k_DetectorFileName = "detector.sh";

        /// <summary>
        /// Returns 0 on success, 9 when CmdLineMode reports a failure, and 2 only if an exception
        /// escapes CmdLineMode itself.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                int rc = CmdLineMode(args);
                Logger.Info(String.Format("Setting Exit code to: {0}", rc));
                Environment.ExitCode = rc;
                return rc;
            }
            catch (Exception exception)
            {
                Logger.Error("Error on main", exception);
                return 2;
            }
        }

        public static int CmdLineMode(string[] args)
        {

            string folder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            // The results file sits beside the entry assembly and is built with a backslash
            // separator, so it targets Windows-style paths.
            string currentResultsFile = folder + $"\\current.xml";
            bool cleanup = false;
            bool isInternalDetectorFile = false;
            // Any argument that contains "/rm" anywhere turns on removal of the remote folder
            // after the run, including one of the four positional arguments.
            foreach (string tmp in args)
            {
                //check if cleanup is argument
                if (tmp.IndexOf("/rm", 0) > -1)
                {
                    cleanup = true;
                    Logger.Debug("clean up set to true at the end of the operation");
                }

            }
            DateTime start = DateTime.Now;
            try
            {
                // The first four arguments are positional; with fewer than four, the index throws
                // and the outer catch returns 9.
                string machine = args[0];
                string username = args[1];
                string password = args[2];
                string executionGuid = args[3];

                Logger.Debug(String.Format("Start running detection on machine {0} with user {1}", machine, username));

                SshClient client = null;
                SftpClient sftp = null;

                ExtractedParamsDS extractParamsDs;
                try
                {
                    string destinationFolder = $@"/tmp/detection_zone";
                    client = new SshClient(machine, username, password);
                    client.Connect();
                    sftp = new SftpClient(machine, username, password);
                    sftp.Connect();

                    Logger.Debug(String.Format("Deleting folder '{0}' in {1}", destinationFolder, machine));

                    // The remote working folder is wiped before each run so files from an earlier
                    // run are not reused.
                    client.RunCommand($@"rm -rf {destinationFolder}");
                    string detectorFullPath = string.Empty;

                    // When the script is already on the remote PATH, only its bare name is run.
                    // The folder is still created so the chmod below has a target.
                    isInternalDetectorFile = CheckIsLocalDetector(client, k_DetectorFileName);
                    Logger.Debug("UseInternalDetectorSHDevice is set to " + isInternalDetectorFile);

                    if (isInternalDetectorFile)
                    {
                        client.RunCommand($@"mkdir -p '{destinationFolder}'");
                        detectorFullPath = string.Format("{0}", k_DetectorFileName);
                    }
                    else
                    {
                        var sourceFile = Path.Combine(folder, k_DetectorFileName);
                        Logger.Debug(String.Format("Copying file '{0}' to '{1}'", sourceFile, destinationFolder));

                        CopyFile(sourceFile, destinationFolder, client, sftp);
                        detectorFullPath = string.Format("{0}/{1}", destinationFolder, k_DetectorFileName);
                    }

                    Logger.Debug(String.Format("Change folder mode '{0}' to 700", destinationFolder));
                    client.RunCommand($@"chmod -R 700 {destinationFolder}");

                    Logger.Info(String.Format("SSH Handler: About to run sh: {0}", detectorFullPath));

                    // Create an SSH command from the current connection to detection zone with the background script.
                    SshCommand por = client.CreateCommand(string.Format(detectorFullPath, ""));
                    // Allows the script to run for up to 24 hours before the command times out.
                    por.CommandTimeout = new TimeSpan(24, 0, 0);
                    AsyncCallback callback = new AsyncCallback(ProcessDnsInformation);

                    object asyncState = null;
                    // The command runs asynchronously while this thread polls for completion.
                    var asyncResult = por.BeginExecute(callback, asyncState);
                    var periodicMessage = 0;
                    // Each pass sleeps one second, so the counter roughly tracks elapsed seconds.
                    // A progress line is logged on every tenth pass: at 10, 20, 30 and so on.
                    while (!asyncResult.IsCompleted)
                    {
                        System.Threading.Thread.Sleep(1000);
                        periodicMessage++;
                        if (periodicMessage % 10 == 0)
                        {
                            Logger.Debug(String.Format("detector.sh is running over {0} seconds", periodicMessage));
                        }
                    }
                    // EndExecute returns the script's output text, which is taken to be the XML
                    // for the detection table.
                    var result = por.EndExecute(asyncResult);

                    Logger.Debug(String.Format("About to save the detection table in '{0}'", currentResultsFile));
                    // Passing false overwrites any results file left by an earlier run.
                    using (StreamWriter outputFile = new StreamWriter(currentResultsFile, false))
                    {
                        outputFile.WriteLine(result);
                    }
                    Logger.Debug(String.Format("After saving the detection", currentResultsFile));
                    if (cleanup)
                    {
                        Logger.Debug("Clean up detector library");
                        client.RunCommand($@"rm -rf {destinationFolder}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(String.Format("Failed to run detector on machine {0}", machine), ex);
                    return 9;
                }
                finally
                {
                    // The finally block also runs on the return 9 path, so both sessions are
                    // disconnected and disposed whether the run succeeds or fails.
                    if (client != null && client.IsConnected)
                        client.Disconnect();
                    if (sftp != null && sftp.IsConnected)
                        sftp.Disconnect();
                    if (client != null)
                        client.Dispose();
                    if (sftp != null)
                        sftp.Dispose();
                }

                extractParamsDs = new ExtractedParamsDS();
                try
                {
                    // Output that does not parse as the dataset's XML ends the run with 9, and the
                    // raw output is left in current.xml.
                    extractParamsDs.ReadXml(currentResultsFile);
                }
                catch (Exception fileEx)
                {
                    Logger.Error(String.Format("There was a problem to load the detection table from machine {0}", machine), fileEx);
                    return 9;
                }
                // The GUID is stored under section and parameter names that are both
                // "ExecutionGUID", and the table is then saved back over the same file.
                InsertParam(extractParamsDs, "ExecutionGUID", "ExecutionGUID", executionGuid);
                extractParamsDs.WriteXml(currentResultsFile);

                try
                {
                    // Any error while echoing the file to the debug log is swallowed, so logging
                    // cannot change the exit code.
                    using (TextReader tr = System.IO.File.OpenText(currentResultsFile))
                    {
                        Logger.Debug(tr.ReadToEnd());
                    }
                }
                catch
                {
                }


                DateTime end = DateTime.Now;
                Logger.Info("Time Running: " + end.Subtract(start).Duration());
            }
            catch (Exception ex)
            {
                Logger.Error("Error has occurred: " + ex.Message, ex);
                return 9;
            }

            return 0;
        }

        /// <summary>
        /// Runs "which" for the script name on the remote host. Only an exit status of exactly 1
        /// counts as not found, so any other status, including other errors, is treated as found.
        /// </summary>
        static bool CheckIsLocalDetector(SshClient client, string detectorFile)
        {
            //check if local DETECTOR_FILE file exists
            string detectorFullPath = String.Format("which {0}", detectorFile);
            SshCommand por = client.CreateCommand(string.Format(detectorFullPath, ""));
            por.Execute();

            if (por.ExitStatus == 1)
            {
                //The file doesnt exist
                return false;
            }
            return true;
        }
        /// <summary>
        /// Creates the remote folder, then streams the local file into it under the same file name.
        /// </summary>
        private static void CopyFile(string sourceFile, string destinationFolder, SshClient client, SftpClient sftp)
        {
            client.RunCommand($@"mkdir -p '{destinationFolder}'");
            using (var fileStream = System.IO.File.OpenRead(sourceFile))
            {
                sftp.UploadFile(fileStream, string.Format("{0}/{1}", destinationFolder, System.IO.Path.GetFileName(sourceFile)));
            }
        }

        private static void ProcessDnsInformation(IAsyncResult result)
        {
        }
        /// <summary>
        /// Treats section and parameter name as a key: it adds a row when no row has that key,
        /// otherwise it overwrites the existing row's value, so repeated calls leave a single row.
        /// </summary>
        public static void InsertParam(ExtractedParamsDS ParamsDs, string section, string param, string value)
        {
            ExtractedParamsDS.ParamsTableRow row = ParamsDs.ParamsTable.FindBySectionNameParamName(section, param);
            if (row == null)
            {
                Logger.Debug(String.Format("Inserting param to detection table {0} , {1}, {2}", section, param, value));
                ParamsDs.ParamsTable.AddParamsTableRow(section, param, value);
            }
            else
            {
                Logger.Debug(String.Format("Updating param to detection table {0} , {1}, {2}", section, param, value));
                row.Value = value;
            }
        }
    }
}
