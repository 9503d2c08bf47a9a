/*
 * Runs an external command-line tool, found either by a path or in fallback folders, and returns
 * everything it writes to standard output. ActivateProcess first resolves the folder and file name
 * through SetToolPath. It then starts stackProcessWatcher asynchronously before launching the
 * process, so the watcher's polling overlaps the blocking read of the output. When the watcher's
 * time limit passes, it kills any processes still running under the tool's name, which ends the
 * read and lets ActivateProcess return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SRCommon;

namespace DetectorLibrary
{
    public class ExecutionHandler
    {
        string toolName;
        string localToolDirPath;
        /// <summary>
        /// The watcher polls every 250 ms, so 240 polls give about 60 seconds after its initial
        /// 2-second wait.
        /// </summary>
        const uint PROCESS_TIMEOUT = 240; //60 seconds

        public ExecutionHandler()
        {
            // The default tool folder is this assembly's directory; the trailing backslash matters
            // because paths are later built by plain concatenation.
            localToolDirPath = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location) + @"\";
        }

        private void SetToolPath(string toolName)
        {
            // A name that already resolves to an existing file, absolute or relative to the
            // current directory, is split into its folder and bare file name.
            if (File.Exists(toolName))
            {
                FileInfo fi = new FileInfo(toolName);
                localToolDirPath = fi.Directory.FullName + @"\";
                this.toolName = fi.Name;
            }
            else
            {
                localToolDirPath = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location) + @"\";
                // Otherwise the tool is looked for next to this assembly; if it is absent there,
                // %Windir%\Temp\SR\Detector\ is used when that folder exists, without checking for
                // the file itself, which ActivateProcess does next.
                if (!File.Exists(localToolDirPath + toolName))
                {
                    string newLocalToolDirPath = string.Format(@"{0}\Temp\SR\Detector\", Environment.GetEnvironmentVariable("Windir"));
                    Logger.Info("Trying to locate detector files in: " + newLocalToolDirPath);
                    if (Directory.Exists(newLocalToolDirPath))
                    {
                        localToolDirPath = newLocalToolDirPath;
                        Logger.Info("detector files were located in: " + newLocalToolDirPath);
                    }
                }
            }
        }

        public delegate bool stackProcessWatcherDel(string processName);
        public string ActivateProcess(string toolName, string cmdLineParams)
        {
            this.toolName = toolName;
            SetToolPath(toolName);
            string localPath = string.Format(@"{0}{1}", localToolDirPath, this.toolName);
            // A missing tool is reported as a DetectorException only after all folder fallbacks
            // have been tried.
            if (!File.Exists(localPath))
            {
                Logger.Error("Could not find file exception: " + localPath);
                throw new DetectorException("Could not find file exception: " + localPath);
            }

            // Start thread that check if process stacks
            stackProcessWatcherDel stackWatcher = stackProcessWatcher;
            // Started before the process so that its 2-second delay and polling run alongside the
            // blocking output read below.
            stackWatcher.BeginInvoke(this.toolName, null, null);
            ProcessStartInfo processStartInfo = new ProcessStartInfo();

            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.Arguments = cmdLineParams;
            processStartInfo.FileName = localPath;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.CreateNoWindow = true;

            Logger.Info(string.Format("Running : {0} {1}", localPath, cmdLineParams));
            Process p = Process.Start(processStartInfo);
            // Output is read to the end before WaitForExit so a full output pipe cannot stall the
            // child while this thread waits on it; standard error is not redirected.
            string rawContents = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            Logger.Info(string.Format("Finish Running : {0} {1}", localPath, cmdLineParams));
            return rawContents;
        }

        private bool stackProcessWatcher(string processName)
        {
            // Takes the bare file name; GetProcessesByName wants it without ".exe".
            processName = Path.GetFileNameWithoutExtension(processName); // Remove '.exe'
            int idx;
            Thread.Sleep(2000); // Stop here for a while to give a chance to the process to start running.
            Process[] oProcesses = Process.GetProcessesByName(processName);
            // The loop ends as soon as no process with this name is found, or after
            // PROCESS_TIMEOUT polls, whichever comes first.
            for (idx = 0; oProcesses.Length != 0 && idx < PROCESS_TIMEOUT; oProcesses = Process.GetProcessesByName(processName))
            {
                Thread.Sleep(250); // Wait for process to end
                idx++;
            }
            // Every process still found under that name is killed, not only the one this handler
            // started, and false is returned; a failed kill is logged and the remaining processes
            // are still tried.
            if (null != oProcesses && 0 < oProcesses.Length)
            {
                // A stacked process was found:
                Logger.Error(string.Format("Process {0} was stacked", processName));
                foreach (Process p in oProcesses)
                {
                    try
                    {
                        p.Kill(); // Terminate the stacked process.
                    }
                    catch (Exception e)
                    { Logger.Error("Cannot kill process " + processName, e); }
                }

                return false;
            }
            return true;
        }

    }
}
