/*
 * Holds the validator's settings and turns them into an ordered list of IValidate tests for one
 * account type. Program fills the settings from KEY=value arguments, matched through the
 * AutoSetMember tags. RunTests picks InitIMSATests or InitDMSATests from ACCOUNT_TYPE; each clears
 * and rebuilds lstTests from argument objects shared by its tests, and RunTests then runs the list
 * in order and counts failures. Database-specific instance, port and directory values win over
 * their COMMON_ counterparts when non-empty. Progress and errors go to the MessageCollector
 * singleton, which Print writes out afterwards, and Dispose disposes every registered test.
 */
using DatabaseInstallValidator.ArgumentTypes;
using DatabaseInstallValidator.Common;
using DatabaseInstallValidator.Interfaces;
using DatabaseInstallValidator.Tests;
using System;
using System.Collections.Generic;
using System.Security;

namespace DatabaseInstallValidator
{
    public class MainModule : IDisposable
    {
        [AutoSetMember(new[] { "HELP" }, Description = "Help", SwitchMeansFalse = true)]
        protected string _Help = null;
        [AutoSetMember(new[] { "DOMAIN" }, Description = "Domain")]
        protected string _Domain = null;
        [AutoSetMember(new[] { "USER" }, Description = "User")]
        protected string _User = null;
        /// <summary>
        /// Kept as a SecureString and filled only through the Password property setter or the
        /// eight-argument constructor, which is why it carries no AutoSetMember tag of its own.
        /// </summary>
        protected SecureString _Password = null;
        [AutoSetMember(new[] { "SQL_USERID" }, Description = "SQLUserID")]
        protected string _SqlUserId = null;
        /// <summary>
        /// Becomes true only when the SQLPassword setter runs, so supplying SQL_PASSWORD is what
        /// switches on the SQL-authentication creation test; SQL_USERID alone does not.
        /// </summary>
        protected bool _testSQLAuthentication = false;
        protected SecureString _SqlPassword = null;
        [AutoSetMember(new[] { "SQLSERVERINSTANCENAME" }, Description = "Database specific SQL Instance Name")]
        protected string _SqlServerInstanceName = null;
        [AutoSetMember(new[] { "PORT" }, Description = "Database specific SQL Port")]
        protected string _Port = null;
        [AutoSetMember(new[] { "DATADIR" }, Description = "Database specific Data directory")]
        protected string _DataDir = null;
        [AutoSetMember(new[] { "LOGDIR" }, Description = "Database specific Log directory")]
        protected string _LogDir = null;
        [AutoSetMember(new[] { "COMMON_SQLSERVERINSTANCENAME" }, Description = "Common SQL Instance Name")]
        protected string _Common_SqlServerInstanceName = null;
        [AutoSetMember(new[] { "COMMON_PORT" }, Description = "Common SQL Port")]
        protected string _Common_Port = null;
        [AutoSetMember(new[] { "COMMON_DATADIR" }, Description = "Common Data directory")]
        protected string _Common_DataDir = null;
        [AutoSetMember(new[] { "COMMON_LOGDIR" }, Description = "Common Log directory")]
        protected string _Common_LogDir = null;
        [AutoSetMember(new[] { "LOGFILELOCATION" }, Description = "Log File Location")]
        protected string _LogFileLocation = null;
        /// <summary>
        /// Kept as text rather than bool because the Init methods compare it with "false" ignoring
        /// case, so any other value, such as "true" or "no", means connectivity only; RunTests
        /// rejects a null value for DMSA before InitDMSATests calls Equals on it.
        /// </summary>
        [AutoSetMember(new[] { "CONNECTIVITY_ONLY" }, Description = "True/False - if true, will test connectivity only")]
        protected string _ConnectivityOnly = null;
        [AutoSetMember(new[] { "CHECK_DB_EXISTS" }, Description = "True/False - if true, will test if the database exists on this server")]
        protected bool _CheckDBExists = false;
        [AutoSetMember(new[] { "LOCAL_SQL_SERVER" }, Description = "True/False - if true, if the SQL server that is tested is on the local server")]
        protected bool _IsLocalSQLServer = false;
        [AutoSetMember(new[] { "ACCOUNT_TYPE" }, Description = "The type of account to be tested - IMSA/DMSA")]
        protected string _AccountType = null;
        /// <summary>
        /// Used two ways: InitIMSATests compares it with "Application" ignoring case, and
        /// SSISVersionTest receives it unchanged.
        /// </summary>
        [AutoSetMember(new[] { "PLATFORM" }, Description = "Installing Platform")]
        protected string _Platform = null;

        public string Domain
        {
            get
            {
                return _Domain;
            }
        }

        public string User
        {
            get
            {
                return _User;
            }
        }

        public string SQLUserId
        {
            get
            {
                return _SqlUserId;
            }
        }

        public bool TestSQLAuthentication
        {
            get
            {
                return _testSQLAuthentication;
            }
        }

        [AutoSetMember(new[] { "PASSWORD" }, Description = "Password")]
        public string Password
        {
            get
            {
                // Converts the SecureString back to plain text on each read; the Init methods read
                // it this way when building ImpersonationDetailArgs.
                return Common.Helper.ConvertToUnsecureString(_Password);
            }
            set
            {
                _Password = Common.Helper.SetPassword(value);
            }
        }

        [AutoSetMember(new[] { "SQL_PASSWORD" }, Description = "SQLPassword")]
        public string SQLPassword
        {
            get
            {
                return Common.Helper.ConvertToUnsecureString(_SqlPassword);
            }
            set
            {
                // The flag is set on every assignment, before the value is stored, so any
                // SQL_PASSWORD assignment turns on SQL authentication in the Init methods.
                _testSQLAuthentication = true;
                _SqlPassword = Common.Helper.SetPassword(value);
            }
        }

        public string LogPathLocation
        {
            get
            {
                return _LogFileLocation;
            }
        }

        public string SqlServerInstanceName
        {
            get
            {
                // A null or empty database-specific name falls back to the common one; for
                // example, with SQLSERVERINSTANCENAME unset and COMMON_SQLSERVERINSTANCENAME=SQLA
                // the result is SQLA. It is still null or empty when neither was given, which
                // ConnectivityTest reports as a missing server name.
                if (!string.IsNullOrEmpty(_SqlServerInstanceName))
                    return _SqlServerInstanceName;
                else
                    return _Common_SqlServerInstanceName;
            }
        }

        public string Port
        {
            get
            {
                // Same fallback as the instance name; the value stays a string and is only parsed
                // and range-checked later by ConnectivityTest.validateParams.
                if (!string.IsNullOrEmpty(_Port))
                    return _Port;
                else
                    return _Common_Port;
            }
        }

        public string DataDir
        {
            get
            {
                // Trailing backslashes are removed so callers get a bare folder path, e.g.
                // D:\Data\\ becomes D:\Data; only the end is trimmed, and a lone \ becomes an
                // empty string.
                if (!string.IsNullOrEmpty(_DataDir))
                    return _DataDir.TrimEnd(new char[] { '\\' });
                if (!string.IsNullOrEmpty(_Common_DataDir))
                    return _Common_DataDir.TrimEnd(new char[] { '\\' });

                // Reached only when both values are null or empty, so this returns that null or
                // empty common value as is.
                return _Common_DataDir;
            }
        }

        public string LogDir
        {
            get
            {
                if (!string.IsNullOrEmpty(_LogDir))
                    return _LogDir.TrimEnd(new char[] { '\\' });
                if (!string.IsNullOrEmpty(_Common_LogDir))
                    return _Common_LogDir.TrimEnd(new char[] { '\\' });

                // Same rules as DataDir: the specific value first, trailing backslashes trimmed,
                // and the null or empty common value when neither is set.
                return _Common_LogDir;
            }
        }

        public bool CheckDBExists
        {
            get
            {
                return _CheckDBExists;
            }
        }

        public bool IsLocalSQLServer
        {
            get
            {
                return _IsLocalSQLServer;
            }
        }

        /// <summary>
        /// Rebuilt by each Init method, run in insertion order by RunTests and disposed by Dispose;
        /// it is non-null once either constructor has run.
        /// </summary>
        private List<IValidate> lstTests;

        public MainModule()
        {
            lstTests = new List<IValidate>();
        }

        /// <summary>
        /// Sets only the database-specific fields, the credentials and the log path; the COMMON_
        /// fields, ACCOUNT_TYPE, CONNECTIVITY_ONLY and PLATFORM stay null, so RunTests treats the
        /// account type as invalid unless those are assigned separately.
        /// </summary>
        public MainModule(string Domain, string User, string Password, string InstanceName, string Port, string DataDir, string LogDir, string LogPathLocation) : this()
        {
            _Domain = Domain;
            _User = User;
            _Password = Common.Helper.SetPassword(Password);
            _DataDir = DataDir;
            _LogDir = LogDir;
            _SqlServerInstanceName = InstanceName;
            _Port = Port;
            _LogFileLocation = LogPathLocation;
        }

        /// <summary>
        /// Builds the full list in the order impersonation, connectivity, optional database-exist,
        /// sysadmin, database creation, SQL Server version and SSIS version, using the Common
        /// account type for impersonation. It calls Equals on _ConnectivityOnly, so that field must
        /// be non-null before this runs.
        /// </summary>
        private void InitTests()
        {
            // Clearing first keeps a repeated build from registering a second copy of each test.
            lstTests.Clear();

            // These argument objects are built once and shared by every test below, so the
            // password and the resolved instance, port and directories are read from the
            // properties at this moment.
            ImpersonationDetailArgs impersonationDetails = new ImpersonationDetailArgs(Domain, User, Password);
            ConnectionDetailArgs connectionDetails = new ConnectionDetailArgs(SqlServerInstanceName, Port);
            SQLAuthConnectionDetailArgs sqlAuthConnectionDetails = null;
            if (TestSQLAuthentication)
                sqlAuthConnectionDetails = new SQLAuthConnectionDetailArgs(SQLUserId, SQLPassword, connectionDetails);

            DBLocationDetailArgs dbLocationDetails = new DBLocationDetailArgs(DataDir, LogDir, IsLocalSQLServer);

            // Database creation test uses SQL authentication if it was requested
            DatabaseCreatingTest dcTest = new DatabaseCreatingTest(sqlAuthConnectionDetails, dbLocationDetails);

            // With CONNECTIVITY_ONLY=false the creation test is rebuilt on the integrated-security
            // connection details and its folders are created here, while the list is being built
            // and before any test has run.
            if (_ConnectivityOnly.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                dcTest = new DatabaseCreatingTest(connectionDetails, dbLocationDetails);
                dcTest.CreateFolders();
            }

            MessageCollector.Instance.Add(SeverityType.Informational, "Adding impersonation test.");
            // The enum value is passed to ImpersonationTest as an int; the enum member is what
            // differs among the three Init methods.
            new ImpersonationTest(impersonationDetails, (int)AccountType.Common).Register(ref lstTests);

            ConnectivityTest cTest = new ConnectivityTest(connectionDetails);
            MessageCollector.Instance.Add(SeverityType.Informational, "Adding connectivity test.");
            cTest.Register(ref lstTests);

            // Added only when CHECK_DB_EXISTS is true; DatabaseExistTest connects with its own
            // integrated-security string to a fixed catalog rather than master.
            if (CheckDBExists)
            {
                MessageCollector.Instance.Add(SeverityType.Informational, "Adding database exist test.");
                new DatabaseExistTest(connectionDetails).Register(ref lstTests);
            }

            // Registered regardless of CONNECTIVITY_ONLY, so the sysadmin check also runs in
            // connectivity-only mode.
            new SysadminTest(connectionDetails, impersonationDetails).Register(ref lstTests);

            if (_ConnectivityOnly.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {

                MessageCollector.Instance.Add(SeverityType.Informational, "Adding database creation test.");
                dcTest.Register(ref lstTests);

                // With CONNECTIVITY_ONLY=false and SQL_PASSWORD set, the list ends up with two
                // creation tests: one on integrated security and one on SQL authentication.
                if (TestSQLAuthentication)
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Adding database creation with SQL authentication test.");
                    new DatabaseCreatingTest(sqlAuthConnectionDetails, dbLocationDetails).Register(ref lstTests);
                }
            }

            new SQLServerVersionTest(connectionDetails).Register(ref lstTests);
            new SSISVersionTest(connectionDetails, _Platform).Register(ref lstTests);
        }

        /// <summary>
        /// Builds the IMSA list: impersonation as the installation account and connectivity always,
        /// plus the database-exist test only when PLATFORM is Application in any case and
        /// CHECK_DB_EXISTS is true. It never reads _ConnectivityOnly, which is why RunTests does
        /// not require CONNECTIVITY_ONLY for IMSA.
        /// </summary>
        private void InitIMSATests()
        {
            lstTests.Clear();

            ImpersonationDetailArgs impersonationDetails = new ImpersonationDetailArgs(Domain, User, Password);
            ConnectionDetailArgs connectionDetails = new ConnectionDetailArgs(SqlServerInstanceName, Port);
            SQLAuthConnectionDetailArgs sqlAuthConnectionDetails = null;
            if (TestSQLAuthentication)
                sqlAuthConnectionDetails = new SQLAuthConnectionDetailArgs(SQLUserId, SQLPassword, connectionDetails);

            DBLocationDetailArgs dbLocationDetails = new DBLocationDetailArgs(DataDir, LogDir, IsLocalSQLServer);

            MessageCollector.Instance.Add(SeverityType.Informational, "Adding impersonation test.");
            new ImpersonationTest(impersonationDetails, (int)AccountType.InstallationMSA).Register(ref lstTests);

            ConnectivityTest cTest = new ConnectivityTest(connectionDetails);
            MessageCollector.Instance.Add(SeverityType.Informational, "Adding connectivity test.");
            cTest.Register(ref lstTests);

            // string.Compare with a null _Platform returns non-zero rather than throwing, so a
            // missing PLATFORM simply skips this block.
            if (string.Compare(_Platform, "Application", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (CheckDBExists)
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Adding database exist test.");
                    new DatabaseExistTest(connectionDetails).Register(ref lstTests);
                }

                MessageCollector.Instance.Add(SeverityType.Informational, "For Application Platform no need to perform all common DB tests.");
            }
        }

        private void AddCommonTests(ConnectionDetailArgs connectionDetails)
        {
        }

        /// <summary>
        /// Builds the DMSA list: the same sequence as InitTests with the DatabaseMSA account type,
        /// but without the database-exist and SQL Server version tests, and with the SSIS check
        /// last. RunTests has already ensured _ConnectivityOnly is non-null.
        /// </summary>
        private void InitDMSATests()
        {
            lstTests.Clear();

            ImpersonationDetailArgs impersonationDetails = new ImpersonationDetailArgs(Domain, User, Password);
            ConnectionDetailArgs connectionDetails = new ConnectionDetailArgs(SqlServerInstanceName, Port);
            SQLAuthConnectionDetailArgs sqlAuthConnectionDetails = null;
            if (TestSQLAuthentication)
                sqlAuthConnectionDetails = new SQLAuthConnectionDetailArgs(SQLUserId, SQLPassword, connectionDetails);

            DBLocationDetailArgs dbLocationDetails = new DBLocationDetailArgs(DataDir, LogDir, IsLocalSQLServer);

            // Database creation test uses SQL authentication if it was requested
            DatabaseCreatingTest dcTest = new DatabaseCreatingTest(sqlAuthConnectionDetails, dbLocationDetails);

            if (_ConnectivityOnly.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                dcTest = new DatabaseCreatingTest(connectionDetails, dbLocationDetails);
                dcTest.CreateFolders();
            }

            MessageCollector.Instance.Add(SeverityType.Informational, "Adding impersonation test.");
            new ImpersonationTest(impersonationDetails, (int)AccountType.DatabaseMSA).Register(ref lstTests);

            ConnectivityTest cTest = new ConnectivityTest(connectionDetails);
            MessageCollector.Instance.Add(SeverityType.Informational, "Adding connectivity test.");
            cTest.Register(ref lstTests);

            new SysadminTest(connectionDetails, impersonationDetails).Register(ref lstTests);

            if (_ConnectivityOnly.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                MessageCollector.Instance.Add(SeverityType.Informational, "Adding database creation test.");
                dcTest.Register(ref lstTests);

                if (TestSQLAuthentication)
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Adding database creation with SQL authentication test.");
                    new DatabaseCreatingTest(sqlAuthConnectionDetails, dbLocationDetails).Register(ref lstTests);
                }
            }
            new SSISVersionTest(connectionDetails, _Platform).Register(ref lstTests);
        }

        /// <summary>
        /// Returns -1 for an unknown account type or a DMSA run without CONNECTIVITY_ONLY, otherwise
        /// the number of failed tests, with 0 meaning success; Main uses this value as the process
        /// exit code. The account type match is case-sensitive.
        /// </summary>
        public int RunTests()
        {
            if (_AccountType == "IMSA")
            {
                MessageCollector.Instance.Add(SeverityType.Informational, "Initializing IMSA tests");
                InitIMSATests();
            }
            else if (_AccountType == "DMSA")
            {
                // Checked here because InitDMSATests calls Equals on _ConnectivityOnly and a null
                // value would throw there; the IMSA path needs no such check.
                if (_ConnectivityOnly == null)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "CONNECTIVITY_ONLY must be given (true or false) for the DMSA account type.");
                    MessageCollector.Instance.Add(SeverityType.Critical, "Validation failed");
                    return -1;
                }
                MessageCollector.Instance.Add(SeverityType.Informational, "Initializing DMSA tests");
                InitDMSATests();
            }
            else
            {
                // A null account type is shown as the text NULL so that the message still says
                // what was received.
                string tempAccountType = _AccountType;
                if (_AccountType == null)
                {
                    tempAccountType = "NULL";
                }
                MessageCollector.Instance.Add(SeverityType.Critical, "Requested account type to test is not valid. It must be IMSA or DMSA. Provided account type value = " + tempAccountType);
                MessageCollector.Instance.Add(SeverityType.Critical, "Validation failed");
                return -1;
            }

            // Each failed test adds one to the count, and a failure from a test whose CanContinue
            // is false stops the loop, so later tests never run. For example, if the first of five
            // tests passes and the second fails with CanContinue false, the result is 1 and the
            // last three are skipped.
            int intResult = 0;
            foreach (IValidate test in lstTests)
            {
                // The type name goes in as a format argument, so Add runs string.Format on the
                // message before storing it.
                MessageCollector.Instance.Add(SeverityType.Informational, "Executing {0}", test.GetType().ToString());
                if (!test.IsValid())
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Test FAILED.");
                    intResult++;
                    if (!test.CanContinue)
                        break;
                }
                else
                    MessageCollector.Instance.Add(SeverityType.Informational, "Test succeeded.");
            }

            if (intResult == 0)
                MessageCollector.Instance.Add(SeverityType.Informational, "Validation succeeded");
            else
                MessageCollector.Instance.Add(SeverityType.Critical, "Validation failed");
            return intResult;
        }

        /// <summary>
        /// Writes the collected messages to the LOGFILELOCATION file when one was given, otherwise
        /// to the console; MessageCollector overwrites that file and falls back to the console if
        /// it cannot be written.
        /// </summary>
        public void Print()
        {
            if (!string.IsNullOrEmpty(LogPathLocation))
                MessageCollector.Instance.Print(LogPathLocation);
            else
                MessageCollector.Instance.Print();
        }

        /// <summary>
        /// Disposes each registered test so that their resources are released, for example the SQL
        /// connections that ConnectivityTest.Dispose closes.
        /// </summary>
        public void Dispose()
        {
            if (lstTests != null)
            {
                foreach (IValidate test in lstTests)
                {
                    test.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the usage text to the console; Main calls it when no arguments are given and then
        /// exits with code 1.
        /// </summary>
        internal static void PrintHeader()
        {
            Console.WriteLine("Supported parameters:");
            Console.WriteLine();
            Console.WriteLine("Mandatory:");
            Console.WriteLine();
            Console.WriteLine(" - COMMON_SQLSERVERINSTANCENAME=<common sql instance name>");
            Console.WriteLine(" - COMMON_PORT=<common sql port>");
            Console.WriteLine(" - COMMON_DATADIR=<common location of sql data files>");
            Console.WriteLine(" - COMMON_LOGDIR=<common location of sql log files>");
            Console.WriteLine(" - CONNECTIVITY_ONLY=<true/false>");
            Console.WriteLine();
            Console.WriteLine("Optional:");
            Console.WriteLine();
            Console.WriteLine(" - DOMAIN=<domain name>");
            Console.WriteLine(" - USER=<domain user name>");
            Console.WriteLine(" - PASSWORD=<user's password>");
            Console.WriteLine(" - LOGFILELOCATION=<path of log file>");
            Console.WriteLine(" - SQLSERVERINSTANCENAME=<sql instance name>");
            Console.WriteLine(" - PORT=<sql port>");
            Console.WriteLine(" - DATADIR=<location of sql data files>");
            Console.WriteLine(" - LOGDIR=<location of sql log files>");
            Console.WriteLine(" - PLATFORM=<Installing Platform>");
        }
    }
}
