/*
 * Starts the SQL Server program from the build output on a free loopback port, with a server.xml
 * that lists logins and databases. Then it runs DatabaseInstallValidator.exe with the machine
 * name, account, password, port and data and log folders, and checks its exit code and output.
 * Each test instance gets its own temporary folder, accounts and a registry holding an SSIS
 * product code. Start must come before Validate. A test that needs different server contents calls
 * Stop and then Start again, and Dispose kills any server still running and releases the accounts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    /// <summary>001's SQL steps against the SQL Server stand-in, signing in as accounts of this machine.</summary>
    public class SqlServerValidationTests : IDisposable
    {
        readonly string dir = Support.TempDir();
        readonly Accounts accounts = new Accounts();
        /// <summary>
        /// The machine name is used as the DOMAIN argument, in the login names and in the NTLM user
        /// file, so all three agree.
        /// </summary>
        readonly string host = Dns.GetHostName();
        readonly int port;
        Process server;

        public SqlServerValidationTests()
        {
            // Binding port 0 makes the system pick a free port. The listener is stopped at once so
            // the server process can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The impersonated accounts write the log and the database files.
            foreach (string folder in new[] { "data", "log" })
                Directory.CreateDirectory(Path.Combine(dir, folder));
            // The temporary folder itself is included so the other accounts can reach the data and
            // log folders beneath it.
            Process.Start("chmod", "777 " + dir + " " + Path.Combine(dir, "data") + " " + Path.Combine(dir, "log")).WaitForExit();
            // Only the server process gets this store, through MONO_REGISTRY_PATH. The "SSIS
            // installed version" line in the validator's output echoes this ProductCode.
            Support.SetRegistry(Path.Combine(dir, "reg"), @"SOFTWARE\Microsoft\Microsoft SQL Server\110\DTS\Setup", "ProductCode", "{SSIS-2012}");
        }

        void Start(string logins, string databases = "")
        {
            // Every server file has an sa login with sysadmin and a folder element for dir. The
            // caller's logins and databases are added after them. The Cyrillic_General collation
            // corresponds to code page 1251, the value DatabaseAccountPassesEveryStep expects.
            File.WriteAllText(Path.Combine(dir, "server.xml"), "<server version=\"11.0.2100.60\" collation=\"Cyrillic_General_CI_AS\">" +
                "<login name=\"sa\" password=\"Sa-Pass1\" roles=\"sysadmin\" />" + logins + "<folder path=\"" + dir + "\" />" + databases + "</server>");
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Support.Out, "SqlServerStandIn.exe") + "\" " + port + " \"" + Path.Combine(dir, "server.xml") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
            server = Process.Start(psi);
            // Blocks until the server writes its first line, so Validate does not run before the
            // server has started.
            server.StandardOutput.ReadLine();
        }

        void Stop()
        {
            // Waiting after Kill ensures the old process has ended before Start launches another
            // on the same port.
            server.Kill();
            server.WaitForExit();
        }

        /// <summary>Runs the validator as the account, which is also the one integrated sign-in uses.</summary>
        int Validate(string user, string args, out string output)
        {
            // The file holds a single line for the current account and is replaced on every call.
            File.WriteAllText(Path.Combine(dir, "ntlm_users"), host + ":" + user + ":" + Accounts.Password + "\n");
            var env = new Dictionary<string, string> { { "NTLM_USER_FILE", Path.Combine(dir, "ntlm_users") } };
            int rc = Support.Run("DatabaseInstallValidator.exe", string.Format("DOMAIN={0} USER={1} PASSWORD={2} COMMON_SQLSERVERINSTANCENAME=127.0.0.1 COMMON_PORT={3} DATADIR={4} LOGDIR={5} ",
                host, user, Accounts.Password, port, Path.Combine(dir, "data"), Path.Combine(dir, "log")) + args, env, out output, dir);
            return rc;
        }

        string Login(string user, string roles)
        {
            return string.Format("<login name=\"{0}\\{1}\" roles=\"{2}\" />", host, user, roles);
        }

        [Fact]
        public void DatabaseAccountPassesEveryStep()
        {
            Start(Login(accounts.User, "sysadmin"));
            Assert.Equal(0, Validate(accounts.User, "ACCOUNT_TYPE=DMSA CONNECTIVITY_ONLY=false PLATFORM=Database", out string output));
            Assert.Contains("CodePageStart 1251 CodePageEnd", output);
            Assert.Contains("SSIS installed version = {SSIS-2012}", output);
            Assert.Contains("Validation succeeded", output);
            // Split returns one more part than there are matches, so subtracting 1 counts the
            // successes: five here.
            Assert.Equal(5, output.Split(new[] { "Test succeeded." }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void DatabaseAccountFailures()
        {
            Start(Login(accounts.User, "dbcreator"));
            Assert.Equal(1, Validate(accounts.User, "ACCOUNT_TYPE=DMSA CONNECTIVITY_ONLY=false", out string output));
            // The expected message uses the lowercased machine name.
            Assert.Contains("The user " + host.ToLower() + "\\" + accounts.User + " does not have the sysadmin role", output);
            Stop();

            Start(Login(accounts.User, "sysadmin"));
            // Deleting the log folder after the server has started makes the directory check fail
            // even though the account is sysadmin.
            Directory.Delete(Path.Combine(dir, "log"));
            Assert.Equal(1, Validate(accounts.User, "ACCOUNT_TYPE=DMSA CONNECTIVITY_ONLY=false", out output));
            Assert.Contains("The specified location of data or log directories on remote SQL is invalid.", output);
        }

        [Fact]
        public void InstallationAccountChecksFrameworkDatabase()
        {
            // Empty roles give the admin account no server role. The dbversion table holds one
            // row, which the query reports.
            Start(Login(accounts.Admin, ""), "<database name=\"bpmaindb\"><table name=\"dbversion\"><row><Version>15.2</Version></row></table></database>");
            Assert.Equal(0, Validate(accounts.Admin, "ACCOUNT_TYPE=IMSA PLATFORM=Application CHECK_DB_EXISTS=true", out string output));
            Assert.Contains("Query returned 1 row(s).", output);
            Assert.Contains("The Framework Database is installed.", output);
            Stop();

            // The same table with no rows, so the framework check fails and the exit code is 1.
            Start(Login(accounts.Admin, ""), "<database name=\"bpmaindb\"><table name=\"dbversion\" /></database>");
            Assert.Equal(1, Validate(accounts.Admin, "ACCOUNT_TYPE=IMSA PLATFORM=Application CHECK_DB_EXISTS=true", out output));
            Assert.Contains("The Framework Database is NOT installed.", output);
        }

        [Fact]
        public void CreationErrorNumbers()
        {
            string dmsa = "ACCOUNT_TYPE=DMSA CONNECTIVITY_ONLY=false ";
            Start(Login(accounts.User, "sysadmin"), "<database name=\"DatabaseInstallValidatorTest\" />");
            // 1802: the database exists; the step fails without a message of its own.
            Assert.Equal(1, Validate(accounts.User, dmsa, out string output));
            // Removing carriage returns lets the check require the step name to end its line, with
            // no message after it.
            Assert.Contains("Executing DatabaseInstallValidator.Tests.DatabaseCreatingTest\n", output.Replace("\r", ""));
            Assert.DoesNotContain("directories", output);
            Assert.DoesNotContain("already exists", output);
            Stop();

            // The reader login has a SQL password and no roles, alongside the Windows login that
            // has sysadmin.
            Start(Login(accounts.User, "sysadmin") + "<login name=\"reader\" password=\"Rd-Pass1\" roles=\"\" />");
            // 262: the SQL login of the second creation step may not create databases.
            Assert.Equal(1, Validate(accounts.User, dmsa + "SQL_USERID=reader SQL_PASSWORD=Rd-Pass1", out output));
            Assert.Contains("Adding database creation with SQL authentication test.", output);
            Assert.Contains("The specified location of data or log directories on remote SQL is invalid.", output);
            // Four steps still report success while the SQL-authentication creation step fails
            // with the directories message.
            Assert.Equal(4, output.Split(new[] { "Test succeeded." }, StringSplitOptions.None).Length - 1);

            // A wrong SQL password for reader ends the run with exit code 1 and the server's login
            // failure text.
            Assert.Equal(1, Validate(accounts.User, dmsa + "SQL_USERID=reader SQL_PASSWORD=wrong", out output));
            Assert.Contains("Login failed for user 'reader'.", output);
        }

        public void Dispose()
        {
            // server is null if Start never ran, and has exited if a test already called Stop, so
            // only a live server is killed.
            if (server != null && !server.HasExited)
                Stop();
            accounts.Dispose();
        }
    }
}
