using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    /// <summary>
    /// Test login and verify what permissions it has.
    /// </summary>
    internal class SQLPermissionsTest : ConnectivityTest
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
        /// Takes an account type as well as the user name; the linked-server check takes only the
        /// user name and leaves accountType unset.
        /// </summary>
        public SQLPermissionsTest(ConnectionDetailArgs args, string accountType, string userName) : base(args)
        {
            this.accountType = accountType;
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // Parameters are validated before any connection is made; if validation fails, nothing
            // connects and the result is false after the start message is logged.
            var valid = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting SQL Permissions test");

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

                    // Each SqlError is logged on its own line, because the exception message alone
                    // can hide the later errors in the collection.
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
                    // The connection is closed on every path, including when Open itself threw.
                    // The null check covers a failure inside the SqlConnection constructor, before
                    // anything was assigned.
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
                // sysadmin role, which holds every permission, adds VIEW SERVER STATE.
                string sqlText = "SELECT permission_name FROM sys.server_permissions WHERE grantee_principal_id = SUSER_ID(@userName) AND [state] IN ('G', 'W') UNION SELECT 'VIEW SERVER STATE' WHERE IS_SRVROLEMEMBER('sysadmin', @userName) = 1";
                MessageCollector.Instance.Add(SeverityType.Informational, "SQL Permissions Creating new SQL command {0}.", sqlText);

                // Create SQL command object
                SqlCommand cmd = new SqlCommand(sqlText)
                {
                    Parameters =
                    {
                        {"@userName", SqlDbType.NVarChar},
                    }
                };

                // SUSER_ID returns NULL for an unknown login, so a misspelled name gives an empty
                // result rather than an error.
                cmd.Parameters["@userName"].Value = userName;
                // Set command type
                cmd.CommandType = CommandType.Text;

                // Set command's connection to sql connection object
                cmd.Connection = SqlConnection;

                // Execute reader
                SqlDataReader ds = cmd.ExecuteReader();

                var StringOut = new StringBuilder();

                // An empty result is reported as "no permissions" and returns without closing the
                // reader. The finally block in IsValid closes the connection, and the reader with
                // it.
                if (ds == null || ds.HasRows == false)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user doesn't have any permissions defined!");
                    return false;
                }
                else
                {
                    while (ds.Read())
                    {
                        // Names are joined with ';', so a login holding two permissions gives
                        // "CONNECT SQL;VIEW SERVER STATE;".
                        StringOut.Append($"{ds[0]};");
                    }
                }

                ds.Close();

                // Check if expected value is found in the output
                if (!StringOut.ToString().Contains("VIEW SERVER STATE"))
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "The 'VIEW SERVER STATE' permission is missing!");
                    return false;
                }

                MessageCollector.Instance.Add(SeverityType.Informational, "SQL Permissions = {0}", StringOut.ToString());

                return true;
            }
            catch (SqlException e)
            {
                MessageCollector.Instance.Add(
                    SeverityType.Critical,
                    "Error occurred while trying to get SQL permissions");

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
