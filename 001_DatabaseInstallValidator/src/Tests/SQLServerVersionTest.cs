/*
 * Opens a connection with the inherited connection details, reads the server's product version,
 * and checks it against supported versions from the SupportedSQLServer app setting. IsValid
 * validates the parameters, logs the connection string without its password, opens the connection,
 * and calls test, closing the connection in its finally block. test queries SERVERPROPERTY and
 * logs the result. versionSupported then takes the version from DetermineSQLServerVersion in
 * ConnectivityTest and looks it up in the list built by GetSupportedVersionsFromConfigFile.
 * Failures are logged as Critical and make the test return false instead of throwing.
 */
using System;
using DatabaseInstallValidator.ArgumentTypes;
using System.Data.SqlClient;
using DatabaseInstallValidator.Interfaces;
using System.Collections.Generic;
using System.Configuration;

namespace DatabaseInstallValidator.Tests
{
    /// <summary>
    /// Derived from ConnectivityTest. The Version check is done after the establishing connection.
    /// </summary>
    public class SQLServerVersionTest : ConnectivityTest
    {
        /// <summary>
        /// The connection details are handed to the ConnectivityTest constructor.
        /// </summary>
        public SQLServerVersionTest(ConnectionDetailArgs args) : base(args)
        {
        }

        #region Abstract class implementation

        public override bool IsValid()
        {
            // The start message is logged even when validation fails; the connection is then never
            // opened.
            var isValid = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting SQL Server Validation test");
            if (isValid)
            {
                try
                {
                    SqlConnection = new SqlConnection(ConnectivityTest.ConnectionString(ConnectionDetails));
                    // A copy is built only for logging; removing Password from it leaves the real
                    // connection string untouched.
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();
                    // test runs on this open connection, and its result becomes the test result.
                    isValid = test();
                }
                catch (SqlException e)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    if (e.Errors != null)
                    {
                        foreach (SqlError sqlErr in e.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", sqlErr.Message);
                        }
                    }
                    isValid = false;
                }
                catch (Exception e)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, e.Message);
                    isValid = false;
                }
                finally
                {
                    if (SqlConnection != null)
                    {
                        if (SqlConnection.State != System.Data.ConnectionState.Closed)
                        {
                            SqlConnection.Close();
                        }
                    }
                }
            }

            return isValid;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Takes the first cell of the first row as the version string; an empty result is reported
        /// and fails the test.
        /// </summary>
        protected bool test()
        {
            try
            {
                var cmdText = "SELECT SERVERPROPERTY('PRODUCTVERSION')";
                MessageCollector.Instance.Add(SeverityType.Informational, "Creating new SQL command {0}.", cmdText);

                var cmd = new SqlCommand(cmdText, SqlConnection);

                MessageCollector.Instance.Add(SeverityType.Informational, "Executing command");
                var reader = cmd.ExecuteReader();

                int rowsCount = 0;
                using (var table = new System.Data.DataTable())
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Loading query result in to the data table.");

                    // Load reads the whole result set from the reader into the table.
                    table.Load(reader);
                    rowsCount = table.Rows.Count;

                    MessageCollector.Instance.Add(SeverityType.Informational, "Query returned {0} row(s).", rowsCount);

                    if (rowsCount > 0)
                    {
                        var version = table.Rows[0][0].ToString();
                        MessageCollector.Instance.Add(SeverityType.Informational, "SQL Server version: {0}", version);
                        // The string read here is logged, while the support decision in
                        // versionSupported does not read it.
                        if (versionSupported(version))
                        {
                            MessageCollector.Instance.Add(SeverityType.Informational, "The installed SQL server version {0} is supported.", version);
                            return true;
                        }
                        else
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "The installed SQL server version {0} is NOT supported.", version);
                            return false;
                        }
                    }
                    else
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "The SQL Server version could not be determined.");
                        return false;
                    }
                }
            }
            catch (SqlException e)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to establish a connection to the SQL Server");
                if (e.Errors != null)
                {
                    foreach (SqlError sqlErr in e.Errors)
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", sqlErr.Message);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", e.ToString());
                return false;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The version argument is not used; the enum value comes from DetermineSQLServerVersion in
        /// the base class.
        /// </summary>
        private bool versionSupported(string version)
        {
            SqlServerVersion sqlVersion = DetermineSQLServerVersion();
            MessageCollector.Instance.Add(SeverityType.Informational, "DetermineSQLServerVersion =  {0}.", sqlVersion.ToString());
            return isVersionSupported(sqlVersion);
        }

	    /// <summary>
        /// Returns true when the given SQL Server version is supported.
        /// </summary>
        private bool isVersionSupported(ConnectivityTest.SqlServerVersion sqlVersion)
        {
            // Rebuilt from configuration on every call. An unreadable setting gives null, and
            // every version is then unsupported.
            List<ConnectivityTest.SqlServerVersion> supportedList = GetSupportedVersionsFromConfigFile();
            //the list is null when the configuration could not be read.
            if (supportedList == null)
            {
                return false;
            }
            // Plain enum equality. Other is never added to the list, so a server reported as Other
            // always fails.
            foreach (ConnectivityTest.SqlServerVersion v in supportedList)
            {
                if (v == sqlVersion)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Abstracting out the reading of configuration from the file to this function. Later if the values are moved to registry, what to modify is just this function. All other functions will remain unmodified.
        /// </summary>
        /// <returns>List of SQL Server versions which are supported, read from configuration.</returns>
        private System.Collections.Generic.List<ConnectivityTest.SqlServerVersion> GetSupportedVersionsFromConfigFile()
        {
            string[] tempVersionList = null;
            try
            {
                // A missing key makes AppSettings return null and Split throw; the empty catch
                // turns that, and any other error, into a null list.
                tempVersionList = ConfigurationSettings.AppSettings["SupportedSQLServer"].Split(',');
            }
            catch { }

            if (tempVersionList == null)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Cannot read configuration file");
                return null;
            }

            List<ConnectivityTest.SqlServerVersion> versionList = new List<ConnectivityTest.SqlServerVersion>();
            ConnectivityTest.SqlServerVersion tempVersion;
            // Example: "2005, 2012, 2014" trims to 2005, 2012 and 2014; the first two map to enum
            // values, and 2014 stays Other and is skipped. An empty setting yields one empty entry
            // and so an empty list. Duplicates are added twice, which does not change the lookup.
            foreach (string eachObj in tempVersionList)
            {
                tempVersion = ConnectivityTest.SqlServerVersion.Other;
                switch (eachObj.Trim())
                {
                    case "2000":
                        tempVersion = ConnectivityTest.SqlServerVersion.SqlServer2000;
                        break;
                    case "2005":
                        tempVersion = ConnectivityTest.SqlServerVersion.SqlServer2005;
                        break;
                    case "2008":
                        tempVersion = ConnectivityTest.SqlServerVersion.SqlServer2008;
                        break;
                    case "2012":
                        tempVersion = ConnectivityTest.SqlServerVersion.SqlServer2012;
                        break;    
                }
                if (tempVersion != ConnectivityTest.SqlServerVersion.Other)
                {
                    versionList.Add(tempVersion);
                    MessageCollector.Instance.Add(SeverityType.Informational, "Added supported SQL Server Version:" + tempVersion.ToString());
                }
            }
            return versionList;
        }
        #endregion
    }
}
