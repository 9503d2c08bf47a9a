/*
 * Checks whether a given login holds a granted EXECUTE permission on sp_execute, as recorded in
 * the master database's permission catalog. IsValid runs validateParams first. Only if that passes
 * does it build a SqlConnection from ConnectionDetails, log the connection string with its
 * password removed, open the connection and hand off to test. test runs one parameterized catalog
 * query on that shared SqlConnection field and returns true when any row comes back. test logs its
 * own errors and returns false, so the catch blocks in IsValid mostly report failures to open the
 * connection; the finally block closes the connection whatever happens.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class ExecutePermissions_sp_execute : ConnectivityTest
    {
        public string accountType { get; set; }
        /// <summary>
        /// The login name that the query resolves with SUSER_SID. An unknown login gives a NULL
        /// SID, which matches no row, so test reports the permission as missing rather than raising
        /// an error.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// args goes to the base type, which supplies ConnectionDetails. The two strings are only
        /// stored here; nothing is checked or contacted until IsValid runs.
        /// </summary>
        public ExecutePermissions_sp_execute(ConnectionDetailArgs args, string accountType, string userName) : base(args)
        {
            this.accountType = accountType;
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // If this is false, the connection and query are skipped and IsValid returns false,
            // though the start message below is still logged.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting Execute Permissions_sp_execute Test");
            if (retVal)
            {
                try
                {
                    // Sets the shared SqlConnection field that test reads, so test depends on this
                    // assignment and the Open below having succeeded first.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    // A builder copy lets the Password keyword be removed for logging only; the
                    // live connection keeps its full string.
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // test catches everything itself, so its boolean becomes IsValid's result
                    // unchanged.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Usually reached when Open fails. Each SqlError in the exception is logged
                    // separately because one failure can carry several server messages.
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);

                    if (sqlEx.Errors != null)
                    {
                        foreach (SqlError errorDetail in sqlEx.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", errorDetail.Message);
                        }
                    }

                    retVal = false;
                }
                catch (Exception ex)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, ex.Message);
                    retVal = false;
                }
                finally
                {
                    // Close the connection if it is still open.
                    if (SqlConnection != null && SqlConnection.State != ConnectionState.Closed)
                    {
                        SqlConnection.Close();
                    }
                }
            }

            return retVal;
        }

        protected bool test()
        {
            try
            {
                // Type 'EX' selects EXECUTE permissions and state 'G' keeps only plain grants, so
                // a DENY, or a grant made WITH GRANT OPTION (state 'W'), does not count. Matching
                // dp.sid to the login's SID ties the login to its user in master.
                var commandText = "SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'sp_execute' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";
                MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions sp_execute Test Creating new SQL command {0}.", commandText);

                var existsCommand = new SqlCommand(commandText)
                {
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } }
                };
                existsCommand.Parameters["@userName"].Value = userName;
                existsCommand.CommandType = CommandType.Text;
                existsCommand.Connection = SqlConnection;

                // Returns one row per matching grant; zero rows means master holds no such grant
                // for this login.
                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Each row adds its object name and a semicolon; for example, one row
                        // gives "sp_execute;".
                        resultBuilder.Append(reader[0] + ";");
                    }

                    reader.Close();

                    // This always logs True in this branch, because every row appended at least a
                    // semicolon.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions sp_execute = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // No rows: either the grant is absent or SUSER_SID found no login with this
                    // name.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing execute permissions for the sp_execute stored procedure!");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get sp_execute stored procedure execution permissions");
                if (sqlEx.Errors != null)
                {
                    foreach (SqlError errorDetail in sqlEx.Errors)
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", errorDetail.Message);
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Non-SQL failures are logged with ex.ToString(), which includes the exception
                // type and stack trace, not only the message.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
