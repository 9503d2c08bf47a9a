/*
 * Runs a TEMP DB ownership check by querying master's permission catalog for an EXECUTE grant on
 * xp_fixeddrives held by the given login. If none is found, it logs a message about db_owner on
 * TEMPDB. IsValid validates parameters, logs the connection string without its password, opens the
 * shared SqlConnection and calls test; finally closes the connection. test treats any returned row
 * as a pass. test logs its own exceptions and returns false, so the catch blocks in IsValid mostly
 * see connection failures.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class TEMPDBOwnershipTest : ConnectivityTest
    {
        public string accountType { get; set; }
        /// <summary>
        /// Login name that SUSER_SID resolves in the query. If no login has this name, the SID is
        /// NULL, no row matches, and the test fails.
        /// </summary>
        public string userName { get; set; }

        /// <summary>
        /// accountType is not among the parameters, so that property stays null unless it is set
        /// from outside.
        /// </summary>
        public TEMPDBOwnershipTest(ConnectionDetailArgs args, string userName) : base(args)
        {
            this.userName = userName;
        }

        public override bool IsValid()
        {
            // The start message is logged even when validation fails; in that case the server is
            // never contacted.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting TEMP DB Ownership Test Test");
            if (retVal)
            {
                try
                {
                    // test attaches its command to this field, so the field must be assigned and
                    // opened here first.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    // Removes Password from a builder copy used only for logging.
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // Because test never throws, its return value is the final result.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Mostly follows a failed Open; logs the target server and port, then each
                    // server error.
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
                    // Reports a non-SQL setup failure with only its message text.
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
                // Filters for an EXECUTE ('EX') permission in GRANT ('G') state on xp_fixeddrives,
                // matched to the login by SID through master's database principals. A DENY or a
                // WITH GRANT OPTION row does not match.
                var commandText = "SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_fixeddrives' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";
                MessageCollector.Instance.Add(SeverityType.Informational, "TEMP DB Ownership Test Creating new SQL command {0}.", commandText);

                var existsCommand = new SqlCommand(commandText)
                {
                    Parameters = { { "@userName", System.Data.SqlDbType.NVarChar } }
                };
                existsCommand.Parameters["@userName"].Value = userName;
                existsCommand.CommandType = CommandType.Text;
                existsCommand.Connection = SqlConnection;

                // The reader returns one row per qualifying grant.
                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Appends one "xp_fixeddrives;" per row.
                        resultBuilder.Append(reader[0] + ";");
                    }

                    reader.Close();

                    // The logged flag is True in every pass through this branch, because at least
                    // one row was appended.
                    MessageCollector.Instance.Add(SeverityType.Informational, "TEMP DB Ownership Test = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // Logged when the query returns no rows, which includes a login name that
                    // SUSER_SID could not resolve.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The provided user is missing the db_owner permission for the TEMPDB Database!");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                // The failure heading is logged first, then each SqlError message.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get TEMP DB Ownership details");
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
                // Logs the complete exception text, including the stack trace.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
