using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.DMSATests
{
    /// <summary>
    /// Test login and verify what permissions it has.
    /// </summary>
    internal class AlterAnyLinkedServerTest : ConnectivityTest
    {

        /// <summary>
        /// Gets or sets the accountType.
        /// </summary>
        public string accountType { get; set; }

        /// <summary>
        /// Gets or sets the userName.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// Only the user name is stored here; accountType stays null for this check.
        /// </summary>
        public AlterAnyLinkedServerTest(ConnectionDetailArgs args, string userName) : base(args)
        {
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // Parameters are validated before connecting; on failure the method returns false
            // without touching the server.
            var valid = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting ALTER ANY LINKED SERVER Test");

            if (valid)
            {
                try
                {
                    // Create new sql connection object with connection string and port
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));

                    // The Password key is removed before logging so that the logged connection
                    // string does not carry it. The live connection is unchanged.
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    // Open connection to sql server
                    SqlConnection.Open();

                    // Run SQL queries to see what permissions are granted
                    valid = test();
                }
                // Catch exception that is a result of a sql error.
                catch (SqlException e)
                {
                    MessageCollector.Instance.Add(
                        SeverityType.Critical,
                        "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}",
                        ConnectionDetails.SqlInstanceName,
                        ConnectionDetails.SqlPort
                    );

                    // Every error in the SqlException is logged on its own line, not just the
                    // first message.
                    if (e.Errors != null)
                    {
                        foreach (SqlError error in e.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", error.Message);
                        }
                    }
                    valid = false;
                }
                // This typically isn't an error. But catch it just in case.
                catch (Exception e)
                {
                    MessageCollector.Instance.Add(
                        SeverityType.Critical,
                        "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}",
                        ConnectionDetails.SqlInstanceName,
                        ConnectionDetails.SqlPort,
                        e.Message
                    );
                    valid = false;
                }
                finally
                {
                    // The connection is closed on every path. The null check covers a failure in
                    // the constructor, before SqlConnection was assigned.
                    if (SqlConnection != null && SqlConnection.State != ConnectionState.Closed)
                    {
                        SqlConnection.Close();
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Execute SQL to get permissions
        /// </summary>
        protected bool test()
        {
            try
            {
                // Server-level grants (state 'G', or 'W' with grant option) are read, and the
                // sysadmin and setupadmin fixed roles, which hold the permission, add its name.
                string sqlText = "SELECT permission_name FROM sys.server_permissions WHERE grantee_principal_id = SUSER_ID(@userName) AND [state] IN ('G', 'W') UNION SELECT 'ALTER ANY LINKED SERVER' WHERE IS_SRVROLEMEMBER('sysadmin', @userName) = 1 OR IS_SRVROLEMEMBER('setupadmin', @userName) = 1";
                MessageCollector.Instance.Add(SeverityType.Informational, "ALTER ANY LINKED SERVER Creating new SQL command {0}.", sqlText);

                // Create SQL command object
                SqlCommand cmd = new SqlCommand(sqlText)
                {
                    Parameters =
                    {
                        {"@userName", SqlDbType.NVarChar},
                    }
                };

                // An unknown login makes SUSER_ID return NULL, so the query returns no rows and
                // the result is reported as a missing permission.
                cmd.Parameters["@userName"].Value = userName;
                // Set command type
                cmd.CommandType = CommandType.Text;

                // Set command's connection to sql connection object
                cmd.Connection = SqlConnection;

                // Execute reader
                SqlDataReader ds = cmd.ExecuteReader();

                var StringOut = new StringBuilder();

                // A login with no server grants and neither role fails here with the ALTER ANY
                // LINKED SERVER message, even though no permission names were looked at.
                if (ds == null || ds.HasRows == false)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing the ALTER ANY LINKED SERVER permission for the Database!");
                    return false;
                }
                else
                {
                    while (ds.Read())
                    {
                        StringOut.Append($"{ds[0]};");
                    }
                }

                ds.Close();

                // The granted list is logged before the decision, so it is visible in the log even
                // when the check fails.
                MessageCollector.Instance.Add(SeverityType.Informational, "ALTER ANY LINKED SERVER Test = {0}", StringOut.ToString());

                // Both sides are lower-cased so the match ignores case. A false result here adds
                // no Critical message of its own, unlike the empty-result branch above.
                if (StringOut.ToString().ToLower().Contains("ALTER ANY LINKED SERVER".ToLower()))
                {
                    return true;
                }
                else
                    return false;
            }
            catch (SqlException e)
            {
                MessageCollector.Instance.Add(
                    SeverityType.Critical,
                    "Error occurred while trying to get ALTER ANY LINKED SERVER permission state");

                if (e.Errors != null)
                {
                    foreach (SqlError error in e.Errors)
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", error.Message);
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
    }
}
