/*
 * Tests whether the supplied login has EXECUTE granted on xp_enum_oledb_providers, according to
 * master's database permission catalog. IsValid gates on validateParams, opens a SqlConnection
 * from ConnectionDetails, logging a copy without the password, and delegates to test. test queries
 * over that same connection field and returns true as soon as the query yields at least one row.
 * test turns its own exceptions into a logged false, so the handlers in IsValid mostly cover
 * failures to connect. The finally block closes the connection on every path that created it.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class ExecutePermissions_xp_enum_oledb_providersTest : ConnectivityTest
    {
        public string accountType { get; set; }
        /// <summary>
        /// Looked up through SUSER_SID; a name with no matching login produces a NULL SID and
        /// therefore zero rows, which this test treats as missing permission.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// Passes args to the base constructor and keeps the two strings; nothing is validated
        /// until IsValid runs.
        /// </summary>
        public ExecutePermissions_xp_enum_oledb_providersTest(ConnectionDetailArgs args, string accountType, string userName) : base(args)
        {
            this.accountType = accountType;
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // A failed validation short-circuits the method: no connection is made and false is
            // returned after the start message.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting Execute Permissions xp_enum_oledb_providers Test");
            if (retVal)
            {
                try
                {
                    // The test method uses this field directly, so it has to be assigned and
                    // opened here before test is called.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    // Only the logged copy loses its Password key; the connection itself is
                    // unchanged.
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // Whatever test returns is the result, since test catches its own exceptions.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Mostly reached when Open fails. It logs the server name and port, then each
                    // SqlError message in turn.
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
                    // Non-SQL exceptions during setup, such as a malformed connection string, are
                    // reported with their message text.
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
                // Counts only EXECUTE grants ('EX' with state 'G'), so a denied permission, or one
                // granted WITH GRANT OPTION, does not satisfy the test. The join on SID picks out
                // the user in master that maps to this login.
                var commandText = "SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_enum_oledb_providers' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";
                MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions xp_enum_oledb_providers Test Creating new SQL command {0}.", commandText);
                // @userName is typed as NVarChar and filled from userName just below.
                var existsCommand = new SqlCommand(commandText)
                {
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } }
                };
                existsCommand.Parameters["@userName"].Value = userName;
                existsCommand.CommandType = CommandType.Text;
                existsCommand.Connection = SqlConnection;

                // Each matching grant row produces one row here; if nothing matches, there are no
                // rows.
                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Appends the object name followed by ";" for each row, e.g.
                        // "xp_enum_oledb_providers;" for a single grant.
                        resultBuilder.Append(reader[0] + ";");
                    }

                    reader.Close();

                    // The logged value is True in this branch every time, because each row
                    // appended at least a semicolon.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Execute Permissions xp_enum_oledb_providers = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // Reached when no row matched: no such grant, or no login with the given name.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing execute permissions for the xp_enum_oledb_providers stored procedure!");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                // Logs a query-level failure header, then every individual server error.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get xp_enum_oledb_providers stored procedure execution permissions");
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
                // Logs ex.ToString(), so the type and stack trace appear alongside the message.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
