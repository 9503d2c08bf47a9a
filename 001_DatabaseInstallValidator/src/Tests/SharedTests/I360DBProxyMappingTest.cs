/*
 * Verifies that a SQL Server Agent proxy named I360DBProxy exists in msdb and is tied to a
 * credential. IsValid validates parameters, logs a password-free connection string, opens the
 * shared SqlConnection and calls test; finally closes the connection. test runs a fixed query with
 * no parameters that joins msdb.dbo.sysproxies to msdb.sys.credentials. It passes when at least
 * one row survives that inner join. The proxy name, credential name and credential identity from
 * each row are logged as one semicolon-separated string.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class I360DBProxyMappingTest : ConnectivityTest
    {
        /// <summary>
        /// Needs only the connection details, because the proxy name is written into the query
        /// itself.
        /// </summary>
        public I360DBProxyMappingTest(ConnectionDetailArgs args) : base(args)
        {

        }

        public override bool IsValid()
        {
            // When validation fails, no connection is attempted and false is returned after the
            // start message.
            var retVal = validateParams();
            MessageCollector.Instance.Add(SeverityType.Informational, "Starting RENRONO DB Proxy Mapping Test");
            if (retVal)
            {
                try
                {
                    // Sets the shared connection field that test binds its command to; test
                    // assumes it is already open.
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    var loggedConnectionString = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
                    // Only the logged copy drops the Password key.
                    loggedConnectionString.Remove("Password");
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", loggedConnectionString.ConnectionString);
                    SqlConnection.Open();

                    // test handles its own exceptions, so its result passes straight through.
                    retVal = test();
                }
                catch (SqlException sqlEx)
                {
                    // Reached mainly when Open fails; each server error is listed after the server
                    // name and port.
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
                // The inner join drops any proxy whose credential_id has no row in
                // sys.credentials. A missing proxy and an unmapped proxy therefore both give zero
                // rows and cannot be told apart.
                var commandText = "SELECT p.name AS [proxy_name], c.name AS [credential_name], c.credential_identity FROM msdb.dbo.sysproxies p INNER JOIN msdb.sys.credentials c ON p.credential_id = c.credential_id WHERE p.name = N'I360DBProxy'";

                MessageCollector.Instance.Add(SeverityType.Informational, "RENRONO DB Proxy Mapping test Creating new SQL command {0}.", commandText);
                var existsCommand = new SqlCommand(commandText) { CommandType = CommandType.Text, Connection = SqlConnection };

                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Every column of every row is appended in select order, giving
                        // proxy;credential;identity; for each row.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            resultBuilder.Append(reader[i] + ";");
                        }
                    }

                    reader.Close();

                    // Logs the joined values themselves, so the credential identity appears in the
                    // informational output.
                    MessageCollector.Instance.Add(SeverityType.Informational, "I360DBProxy exists and mapped to a credential = {0}", resultBuilder.ToString());
                    return true;
                }
                else
                {
                    // Covers both cases that yield no rows: the proxy is missing, or its
                    // credential is missing.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The I360DBProxy doesn't exist or is not mapped to a credential");
                    return false;
                }

            }
            catch (SqlException sqlEx)
            {
                // Query-level failure, such as being unable to read msdb, is reported with each
                // server error beneath it.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get I360DBProxy existance details");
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
                // Any other exception is logged in full, stack trace included.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
