/*
 * Determines whether the given login is granted EXECUTE on xp_fixeddrives in master, using the
 * database permission and principal catalog views. IsValid checks parameters, opens a
 * SqlConnection from ConnectionDetails, logging its string without the password, and then calls
 * test. It closes the connection in finally whether test passed, failed or threw. test reuses that
 * shared connection field, and any returned row counts as a pass. Because test absorbs its own
 * exceptions into false, the catch blocks in IsValid mostly handle connection failures.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class ExecutePermissions_xp_fixeddrivesTest : ConnectivityTest
    {
        public string accountType { get; set; }
        /// <summary>
        /// Passed to SUSER_SID in the query. An unrecognised login gives a NULL SID, no row can
        /// match, and the result is the missing-permission failure.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// Hands args to the base type and records the two strings; no connection or check happens
        /// here.
        /// </summary>
        public ExecutePermissions_xp_fixeddrivesTest(ConnectionDetailArgs args, string accountType, string userName) : base(args)
        {
            this.accountType = accountType;
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // If validation fails, only the start message is logged and false is returned without
            // touching the server.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting Execute Permissions xp_fixeddrives Test");
            if (retVal)
            {
                try
                {
                    // This assignment must precede test, which attaches its command to this field
                    // rather than opening its own connection.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    // Strips Password from a copy of the string just for the log line; the live
                    // connection keeps it.
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // test catches every exception itself, so this assignment is the final result.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Typically follows a failed Open. The target server and port are logged
                    // first, then each SqlError.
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
                    // Logs only the message of a non-SQL setup failure, along with the target
                    // server and port.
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
                // Matches rows whose permission type is 'EX' (EXECUTE) and whose state is 'G'
                // (GRANT). A DENY, or a grant WITH GRANT OPTION, is excluded. The principal is
                // identified by SID, which links the login to its user in master.
                var commandText = "SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_fixeddrives' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";
                MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions xp_fixeddrives Test Creating new SQL command {0}.", commandText);

                var existsCommand = new SqlCommand(commandText)
                {
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } }
                };
                existsCommand.Parameters["@userName"].Value = userName;
                existsCommand.CommandType = CommandType.Text;
                existsCommand.Connection = SqlConnection;

                // Yields one row for each qualifying grant, or no rows at all.
                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // One "xp_fixeddrives;" segment is appended per row.
                        resultBuilder.Append(reader[0] + ";");
                    }

                    reader.Close();

                    // This logs True whenever execution reaches here, because at least one row
                    // contributed text.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions xp_fixeddrives = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // Zero rows: the login has no such grant in master, or the name resolved to no
                    // login.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing execute permissions for the xp_fixeddrives stored procedure!");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                // Logs the query failure heading, then each server error in turn.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get xp_fixeddrives stored procedure execution permissions");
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
                // ex.ToString() puts the exception type and stack trace in the log as well as the
                // message.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
