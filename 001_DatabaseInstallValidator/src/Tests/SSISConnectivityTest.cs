/*
 * Runs a connection-based SSIS check unless the installing platform appears in the
 * SkippedPlatformsForSSISTest app setting. IsValid first asks IfNeedToExecuteTest, and a skipped
 * platform passes without any connection. Otherwise it validates the inherited parameters, opens
 * the connection, runs test on it, and closes it in finally, reporting failures as Critical
 * messages.
 */
using System;
using DatabaseInstallValidator.ArgumentTypes;
using System.Data.SqlClient;
using DatabaseInstallValidator.Interfaces;
using System.Configuration;

namespace DatabaseInstallValidator.Tests
{
    /// <summary>
    /// Runs the SSIS check against the SQL Server unless the installing platform
    /// is listed as skipped in the configuration.
    /// </summary>
    public class SSISConnectivityTest : ConnectivityTest
    {
        /// <summary>
        /// Matched against the skipped-platform list; the Platform property reads and replaces it.
        /// </summary>
        private string m_installingPlatform;
        /// <summary>
        /// Gets Test Case Name
        /// </summary>
        public string TestCase { get; set; }

        /// <summary>
        /// The platform may be null; String.Compare orders null before every string, so a null
        /// platform matches no list entry and the test runs.
        /// </summary>
        public SSISConnectivityTest(ConnectionDetailArgs args, string platform) : base(args)             
        {       
            this.m_installingPlatform = platform;
        }

        public string Platform
        {
            get { return m_installingPlatform; }
            set { m_installingPlatform = value; }
        }

        #region abstract class implementation.
        /// <summary>
        /// Returns true for a skipped platform, so a skip counts as a pass for the caller.
        /// </summary>
        public override bool IsValid()
        {
            // Skip the SSIS test on platforms listed in the configuration.
            if (!IfNeedToExecuteTest())
            {
                MessageCollector.Instance.Add(SeverityType.Informational, "SSIS test will not run. Exiting");
                return true;
            }

            var isValid = validateParams();

            // TestCase is set by derived classes; if it is left null, the message is just
            // "Starting ".
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting " + this.TestCase);
            if (isValid)
            {
                try
                {
                    SqlConnection = new SqlConnection(ConnectivityTest.ConnectionString(ConnectionDetails));                    
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();
                    // test() is virtual, so an SSISVersionTest runs its own SSIS check here.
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
                        Add(SeverityType.Critical, "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}",ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, e.Message);
                    isValid = false;
                }
                finally
                {
                    if (SqlConnection != null)
                    {
                        if(SqlConnection.State != System.Data.ConnectionState.Closed)
                        {
                            SqlConnection.Close();
                        }
                    }
                }
            }

            return isValid;
        }
        #endregion
        private string[] GetSkippedPlatformsFromConfigFile()
        {
            string[] skippedPlatformsForTestsList = null;
            try
            {
                // A missing key makes Split throw on null; the empty catch turns any error into a
                // null result.
                skippedPlatformsForTestsList = ConfigurationSettings.AppSettings["SkippedPlatformsForSSISTest"].Split(',');
            }
            catch { }

            if (skippedPlatformsForTestsList == null)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Cannot read configuration file");
                return null;
            }
            return skippedPlatformsForTestsList;
        }

        /// <summary>
        /// An unreadable setting logs a Critical message but still lets the test run. Entries are
        /// compared case-insensitively but not trimmed: "Win7, Server" gives "Win7" and " Server",
        /// so platform "WIN7" is skipped while "server" still runs the test.
        /// </summary>
        protected virtual bool IfNeedToExecuteTest()
        {
            string[] skippedPlatformsForTestsList = GetSkippedPlatformsFromConfigFile();
            if (skippedPlatformsForTestsList == null)
            {
                return true;
            }

            foreach (string eachItem in skippedPlatformsForTestsList)
            {
                if (string.Compare(eachItem, m_installingPlatform, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, string.Format("SSIS test should not run on the selected platofrm - {0}.", m_installingPlatform));
                    return false;
                }
            }
            return true;
        }

    }
}
