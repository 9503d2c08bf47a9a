/*
 * Confirms that the supplied login has a granted EXECUTE permission on sp_executesql in master, by
 * reading sys.database_permissions joined to sys.database_principals. The flow has two stages.
 * IsValid checks parameters, opens a connection built from ConnectionDetails after logging it
 * without the password, calls test, and closes the connection in finally. test shares that open
 * SqlConnection field and reduces the query result to pass or fail: any row passes and no rows
 * fails. Exceptions raised while querying are logged and returned as false inside test, so
 * IsValid's own handlers mainly see connection setup errors.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class ExecutePermissions_sp_executesql : ConnectivityTest
    {
        public string accountType { get; set; }
        /// <summary>
        /// Login name that SUSER_SID resolves in the query. If no such login exists the SID is
        /// NULL, the equality never holds, and the test fails with the missing-permission message.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// Only stores its inputs after handing args to the base type; no database work happens
        /// before IsValid.
        /// </summary>
        public ExecutePermissions_sp_executesql(ConnectionDetailArgs args, string accountType, string userName) : base(args)
        {
            this.accountType = accountType;
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // The start message is logged even when validation fails, in which case the method
            // returns false without opening a connection.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting Execute Permissions_sp_executesql Test");
            if (retVal)
            {
                try
                {
                    // The connection must be open before test runs, because test binds its command
                    // to this same field.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    // Removes the Password entry from the copy only, so the "Opening connection"
                    // log line omits it while the real connection still authenticates.
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // test never throws, so this value is the final outcome.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Reports the instance name and port so the failing endpoint is visible, then
                    // lists every server error the exception carries.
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
                    // Covers non-SQL failures before or during Open, such as an invalid connection
                    // string, and logs only ex.Message.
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
                // EXECUTE ('EX') in GRANT state ('G') only: a DENY or a WITH GRANT OPTION row
                // (state 'W') is not matched. Principals are compared by SID, so the login's user
                // in master is the one checked.
                var commandText = "SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'sp_executesql' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";

                MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions sp_executesql Test Creating new SQL command {0}.", commandText);
                // The login name is passed as @userName with SqlDbType.NVarChar, so it is never
                // concatenated into the statement.
                var existsCommand = new SqlCommand(commandText)
                {
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } }
                };
                existsCommand.Parameters["@userName"].Value = userName;
                existsCommand.CommandType = CommandType.Text;
                existsCommand.Connection = SqlConnection;

                // The reader yields the object name once for each qualifying grant row.
                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) &&  reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Appends name plus ";", so two matching rows would give
                        // "sp_executesql;sp_executesql;".
                        resultBuilder.Append(reader[0] + ";");
                    }

                    reader.Close();

                    // The logged flag is always True here, since reaching this branch means at
                    // least one row added text.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions sp_executesql = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // This fails when there are no rows: the grant is missing, or the name given
                    // matches no login.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing execute permissions for the sp_executesql stored procedure!");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                // Raised by the query itself, for example when the open connection cannot read
                // master's catalog views; each server error is then listed.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get sp_executesql stored procedure execution permissions");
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
                // The full exception text, including its stack trace, is logged for anything that
                // is not a SqlException.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
