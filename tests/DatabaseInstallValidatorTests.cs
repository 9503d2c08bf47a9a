/*
 * Tests DatabaseInstallValidator at three levels. Argument parsing is checked by letting
 * ArgumentParser fill a MainModule and reading its properties. Step selection is checked by
 * running RunTests and reading the private lstTests list. The whole program is checked by running
 * its executable through Support.Run and testing exit codes, console text and the log file. The
 * last test creates real local accounts through Accounts, so it needs root.
 */
extern alias validator;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using validator::DatabaseInstallValidator;
using validator::DatabaseInstallValidator.Common;
using validator::DatabaseInstallValidator.Interfaces;
using Xunit;

namespace Tests
{
    public class DatabaseInstallValidatorTests
    {
        /// <summary>
        /// Arguments are NAME=VALUE pairs with no prefix, and names match in any case;
        /// AutoSetMembers copies each parsed value onto the matching MainModule member.
        /// </summary>
        static MainModule Parse(params string[] args)
        {
            var parser = new ArgumentParser(ArgumentFormats.NamedValue, true) { IgnoreCase = true, AssignSymbols = new[] { '=' }, AllowedPrefixes = null };
            parser.Parse(args);
            var main = new MainModule();
            parser.AutoSetMembers(main);
            return main;
        }

        [Fact]
        public void ParsesArgumentsIntoMainModule()
        {
            // "PASSWORD=p=ss" keeps everything after the first '=', so Password is "p=ss". The
            // empty PORT= leaves Port at COMMON_PORT's 1433, and the trailing backslashes of
            // DATADIR and COMMON_LOGDIR are trimmed. SQLSERVERINSTANCENAME takes precedence over
            // COMMON_SQLSERVERINSTANCENAME.
            MainModule main = Parse("domain=CORP", "USER=svc", "PASSWORD=p=ss", "SQL_USERID=sa", "COMMON_SQLSERVERINSTANCENAME=common",
                "SQLSERVERINSTANCENAME=db", "COMMON_PORT=1433", "PORT=", @"DATADIR=D:\Data\\", @"COMMON_LOGDIR=L:\Logs\", "CHECK_DB_EXISTS=true",
                "LOCAL_SQL_SERVER=false", "LOGFILELOCATION=run.log");
            Assert.Equal("CORP", main.Domain);
            Assert.Equal("svc", main.User);
            Assert.Equal("p=ss", main.Password);
            // SQL_USERID alone, without SQL_PASSWORD, does not turn on SQL authentication.
            Assert.False(main.TestSQLAuthentication);
            Assert.Equal("db", main.SqlServerInstanceName);
            Assert.Equal("1433", main.Port);
            Assert.Equal(@"D:\Data", main.DataDir);
            Assert.Equal(@"L:\Logs", main.LogDir);
            Assert.True(main.CheckDBExists);
            Assert.False(main.IsLocalSQLServer);
            Assert.Equal("run.log", main.LogPathLocation);

            // With both SQL_USERID and SQL_PASSWORD, SQL authentication is tested, and Password,
            // not given here, stays null.
            main = Parse("SQL_USERID=sa", "SQL_PASSWORD=secret");
            Assert.True(main.TestSQLAuthentication);
            Assert.Equal("secret", main.SQLPassword);
            Assert.Null(main.Password);
        }

        /// <summary>
        /// RunTests builds the step list in the private field lstTests, which is read back by
        /// reflection. The singleton MessageCollector is cleared so that this run's messages don't
        /// carry into later tests. Each step is named by its type name with every "Test" removed.
        /// </summary>
        static string[] Steps(params string[] args)
        {
            using (MainModule main = Parse(args))
            {
                main.RunTests();
                MessageCollector.Instance.ClearMessages();
                var steps = (List<IValidate>)typeof(MainModule).GetField("lstTests", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                return steps.Select(s => s.GetType().Name.Replace("Test", "")).ToArray();
            }
        }

        [Fact]
        public void StepListsOfAccountTypes()
        {
            string[] server = { "COMMON_SQLSERVERINSTANCENAME=127.0.0.1", "COMMON_PORT=1", "DATADIR=data", "LOGDIR=log" };
            // With CONNECTIVITY_ONLY=true, the DMSA list has no DatabaseCreating step; with false
            // and SQL credentials, two are added before SSISVersion.
            Assert.Equal(new[] { "Impersonation", "Connectivity", "Sysadmin", "SSISVersion" },
                Steps(server.Concat(new[] { "ACCOUNT_TYPE=DMSA", "CONNECTIVITY_ONLY=true" }).ToArray()));
            Assert.Equal(new[] { "Impersonation", "Connectivity", "Sysadmin", "DatabaseCreating", "DatabaseCreating", "SSISVersion" },
                Steps(server.Concat(new[] { "ACCOUNT_TYPE=DMSA", "CONNECTIVITY_ONLY=false", "SQL_USERID=sa", "SQL_PASSWORD=x" }).ToArray()));
            // For IMSA, CHECK_DB_EXISTS=true adds DatabaseExist on PLATFORM=Application but not on
            // PLATFORM=Database, and neither list has Sysadmin or SSISVersion.
            Assert.Equal(new[] { "Impersonation", "Connectivity", "DatabaseExist" },
                Steps(server.Concat(new[] { "ACCOUNT_TYPE=IMSA", "PLATFORM=Application", "CHECK_DB_EXISTS=true" }).ToArray()));
            Assert.Equal(new[] { "Impersonation", "Connectivity" },
                Steps(server.Concat(new[] { "ACCOUNT_TYPE=IMSA", "PLATFORM=Database", "CHECK_DB_EXISTS=true" }).ToArray()));
        }

        static int Validate(string args, out string output)
        {
            // Runs the executable with no extra environment variables and returns its exit code,
            // with the console text in output.
            return Support.Run("DatabaseInstallValidator.exe", args, new Dictionary<string, string>(), out output);
        }

        [Fact]
        public void StartsAndReportsParameterErrors()
        {
            // No arguments exit with 1 and the usage text. A lower-case account type and a DMSA
            // run without CONNECTIVITY_ONLY both exit with 255.
            Assert.Equal(1, Validate("", out string usage));
            Assert.Contains("Supported parameters:", usage);
            Assert.Equal(255, Validate("ACCOUNT_TYPE=dmsa", out string badType));
            Assert.Contains("It must be IMSA or DMSA. Provided account type value = dmsa", badType);
            Assert.Contains("Validation failed", badType);
            Assert.Equal(255, Validate("ACCOUNT_TYPE=DMSA", out string noConnectivityOnly));
            Assert.Contains("CONNECTIVITY_ONLY must be given", noConnectivityOnly);

            using (var accounts = new Accounts())
            {
                // The password is appended after PASSWORD=, so the same prefix serves both the
                // right password and "wrong".
                string account = "ACCOUNT_TYPE=IMSA DOMAIN=. USER=" + accounts.User + " PASSWORD=";
                // With the right password but no instance name, the run exits with 1 and reports
                // the missing SQL Server name.
                Assert.Equal(1, Validate(account + Accounts.Password + " COMMON_PORT=1433", out string noInstance));
                Assert.Contains("SQL Server Name was not specified", noInstance);
                // The messages are written while the account is still impersonated.
                string log = Path.Combine(Support.TempDir(), "validator.log");
                // The log's directory is opened to every user so that the impersonated account,
                // which is not in group root, can create the log there.
                System.Diagnostics.Process.Start("chmod", "777 " + Path.GetDirectoryName(log)).WaitForExit();
                // Port 70000 lies above the TCP maximum of 65535; the error reaches only the log
                // file, not the console.
                Assert.Equal(1, Validate(account + Accounts.Password + " SQLSERVERINSTANCENAME=127.0.0.1 PORT=70000 LOGFILELOCATION=" + log, out string quiet));
                Assert.DoesNotContain("Incorrect SQL Port", quiet);
                Assert.Contains("Incorrect SQL Port was specified: 70000", File.ReadAllText(log));
                // A wrong password fails the logon with error 1326 and exit code 1.
                Assert.Equal(1, Validate(account + "wrong SQLSERVERINSTANCENAME=127.0.0.1 PORT=1433", out string wrong));
                Assert.Contains("Incorrect User Name or Password. Error code: 1326", wrong);
            }
        }
    }
}
