/*
 * Checks that the I360DBProxy Agent proxy in msdb is enabled for both the CmdExec and SSIS
 * subsystems. The constructor forwards the connection details and platform to SSISConnectivityTest
 * and sets the TestCase label. test reads the shared SqlConnection field, so that connection must
 * already be open when it runs. test lists every subsystem linked to the proxy through
 * sysproxysubsystem and syssubsystems, joins the names into one string and requires both names to
 * appear in it.
 */
using DatabaseInstallValidator.ArgumentTypes;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DatabaseInstallValidator.Tests.SharedTests
{
    internal class ProxyCmdExecAndSSISTest : SSISConnectivityTest
    {
        public ProxyCmdExecAndSSISTest(ConnectionDetailArgs args, string platform) : base(args, platform)
        {
            // TestCase is assigned here; it is declared in a base type, since this class does not
            // declare it.
            TestCase = "Proxy CmdExec And SSIS Test";
        }

        protected bool test()
        {
            try
            {
                // Returns one row per subsystem linked to the proxy. Zero rows means the proxy
                // does not exist or has no subsystems.
                var commandText = "SELECT sd.subsystem FROM msdb.dbo.sysproxies p INNER JOIN msdb.dbo.sysproxysubsystem ps ON p.proxy_id = ps.proxy_id INNER JOIN msdb.dbo.syssubsystems sd ON ps.subsystem_id = sd.subsystem_id WHERE p.name = N'I360DBProxy'";

                MessageCollector.Instance.Add(SeverityType.Informational, "Proxy CmdExec And SSIS test Creating new SQL command {0}.", commandText);
                var existsCommand = new SqlCommand(commandText) { CommandType = CommandType.Text, Connection = SqlConnection };

                var reader = existsCommand.ExecuteReader();
                var resultBuilder = new StringBuilder();
                if (reader != default(SqlDataReader) && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // For a proxy enabled for exactly these two subsystems, this builds
                            // "CmdExec;SSIS;", which passes both checks below.
                            resultBuilder.Append(reader[i] + ";");
                        }
                    }

                    reader.Close();

                    // CmdExec is checked first, so when both are absent only the CmdExec message
                    // is logged. Both checks are case-sensitive substring matches on the joined
                    // text.
                    if(!resultBuilder.ToString().Contains("CmdExec"))
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "The 'CmdExec' permission is missing!");
                        return false;
                    }

                    if (!resultBuilder.ToString().Contains("SSIS"))
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "The 'SSIS' permission is missing!");
                        return false;
                    }

                    // This always logs True, since this branch is reached only after at least one
                    // row added text.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Proxy CmdExec And SSIS exist = {0}", resultBuilder.ToString().Length > 0);
                    return true;
                }
                else
                {
                    // The message covers both no-row cases: the proxy is absent, or it has no
                    // subsystem links.
                    MessageCollector.Instance.Add(SeverityType.Critical, "The Proxy CmdExec And SSIS doesn't exist or is not mapped to a credential");
                    return false;
                }
            }
            catch (SqlException sqlEx)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get Proxy CmdExec And SSIS information");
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
                // Non-SQL failures are logged with their full exception text.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }
    }
}
