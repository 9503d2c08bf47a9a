/*
 * Checks that a SQL Server instance accepts connections. IsValid first validates the instance name
 * and port, then opens a connection to master with the string from ConnectionString, runs the
 * overridable test query and logs the master database code page. Failures are logged through
 * MessageCollector and returned as false rather than thrown. The connection is closed in a finally
 * block and again by Dispose, and Register adds the test to the runner's list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseInstallValidator.Interfaces;
using DatabaseInstallValidator.ArgumentTypes;

namespace DatabaseInstallValidator.Tests
{
    public class ConnectivityTest : TestBase
    {
        /// <summary>
        /// Replaced by IsValid on each run and used by test, WriteCodePageToTheLog and
        /// DetermineSQLServerVersion, which need it open.
        /// </summary>
        public SqlConnection SqlConnection { get; protected set; }
        protected ConnectionDetailArgs ConnectionDetails;

        /// <summary>
        /// Only this constructor sets CanContinue to false; the constructor taking connection
        /// details leaves it at its TestBase value.
        /// </summary>
        public ConnectivityTest()
        {
            CanContinue = false;
        }

        public ConnectivityTest(ConnectionDetailArgs args)
        {
            ConnectionDetails = args;
        }

        /// <summary>
        /// Collects every problem before returning instead of stopping at the first, except that
        /// null or TestArgs.Empty details return at once. The port must parse as an int in 0 to
        /// 65535: 1433 passes, while 70000 and 14a3 fail.
        /// </summary>
        protected bool validateParams()
        {
            bool result = true;
            // The object casts force a reference comparison, so only the TestArgs.Empty instance
            // itself matches, whatever equality the argument types define.
            if ((ConnectionDetails == null) || ((object)ConnectionDetails == (object)TestArgs.Empty))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Incorrect specification of input parameters. Class: {0}", typeof(ConnectivityTest).Name);
                return false;
            }

            if (string.IsNullOrEmpty(ConnectionDetails.SqlInstanceName))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "SQL Server Name was not specified");
                result = false;
            }

            if (string.IsNullOrEmpty(ConnectionDetails.SqlPort))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "SQL Port was not specified");
                result = false;
            }
            else
            {
                int port = -1;
                if (!Int32.TryParse(ConnectionDetails.SqlPort, out port) || (port < 0 || port > 65535))
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Incorrect SQL Port was specified: {0}", ConnectionDetails.SqlPort);
                    result = false;
                }
            }

            return result;
        }

        public override bool IsValid()
        {
            // The start message is logged even when validation failed, but then no connection is
            // attempted and false is returned.
            bool result = validateParams();

            MessageCollector.Instance.Add(SeverityType.Informational, "Starting SQL connection test");

            if (result)
            {
                try
                {
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    SqlConnection.Open();
                    result = test();
                    // The code page is logged whatever the query returned; failures in that step
                    // are logged inside WriteCodePageToTheLog and do not change the result.
                    WriteCodePageToTheLog();
                }
                catch (SqlException ex)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    if (ex.Errors != null)
                        foreach (SqlError err in ex.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", err.Message);
                        }
                    result = false;
                }
                catch (Exception ex)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, ex.Message);
                    result = false;
                }
                finally
                {
                    if ((SqlConnection != null) && (SqlConnection.State != System.Data.ConnectionState.Closed))
                        SqlConnection.Close();
                }
            }

            return result;
        }

        protected enum SqlServerVersion
        {
            SqlServer2000 = 0,
            SqlServer2005,
            SqlServer2008,
            SqlServer2012,
            Other
        }

        /// <summary>
        /// Reads the open connection's ServerVersion and maps the part before the first dot, so a
        /// major version of 10 gives SqlServer2008 and any major outside 8 to 11 gives Other; a
        /// non-numeric first part makes Int32.Parse throw.
        /// </summary>
        protected SqlServerVersion DetermineSQLServerVersion()
        {
            MessageCollector.Instance.Add(SeverityType.Informational, "ServerVersion: {0}", this.SqlConnection.ServerVersion);

            string[] serverVersionComponents = this.SqlConnection.ServerVersion.Split(new string[] {"."}, StringSplitOptions.None);
            int majorVersion = Int32.Parse(serverVersionComponents[0]);

            SqlServerVersion sqlServerVersion;

            switch (majorVersion)
            {
                case 8:
                    sqlServerVersion = SqlServerVersion.SqlServer2000;
                    break;
                case 9:
                    sqlServerVersion = SqlServerVersion.SqlServer2005;
                    break;
                case 10:
                    sqlServerVersion = SqlServerVersion.SqlServer2008;
                    break;
                case 11:
                    sqlServerVersion = SqlServerVersion.SqlServer2012;
                    break;
                default:
                    sqlServerVersion = SqlServerVersion.Other;
                    break;
            }

            return sqlServerVersion;
        }

        /// <summary>
        /// Writes the code page of the master database to the log. This info is used by the installer to determine whether the OS codepage is as expected.
        /// </summary>
        protected void WriteCodePageToTheLog()
        {
            try
            {
                string SQLCollationQuery = "SELECT COLLATIONPROPERTY(convert(varchar(50), (select databasepropertyex('master', 'collation'))), 'CodePage')";

                SqlDataReader dr = null;

                SqlCommand sqlCmd = new SqlCommand(SQLCollationQuery, this.SqlConnection);
                dr = sqlCmd.ExecuteReader();
                while (dr.Read())
                {
                    // Wraps each value in CodePageStart and CodePageEnd markers, as in
                    // CodePageStart <n> CodePageEnd, so the number can be picked out of the log
                    // text.
                    string str = "CodePageStart" + " " + dr[0].ToString() + " " + "CodePageEnd"; 

                    MessageCollector.Instance.Add(SeverityType.Informational, str);
                }
            }
            catch (Exception e)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Exeption in getcode:" + e.ToString());
            }
        }


        /// <summary>
        /// Runs a trivial query only to prove that the open connection can execute commands. SQL
        /// errors become false with each server error logged; other exceptions propagate to the
        /// catch blocks in IsValid.
        /// </summary>
        protected virtual bool test()
        {
            string query = "SELECT GETDATE();";
            SqlCommand command = new SqlCommand(query, SqlConnection);
            try
            {
                command.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while checking the connection to the SQL Server");
                if (ex.Errors != null)
                    foreach (SqlError err in ex.Errors)
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", err.Message);
                    }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds this test to the runner's list; a null list is ignored.
        /// </summary>
        public override void Register(ref List<IValidate> tests)
        {
            if (tests != null)
                tests.Add(this);
        }

        public override void Dispose()
        {
            if ((SqlConnection != null) && (SqlConnection.State != System.Data.ConnectionState.Closed))
                SqlConnection.Close();
        }

        /// <summary>
        /// Builds a string for master with a 15-second timeout, where DataSource is the instance
        /// and port joined by a comma, e.g. SQLA and 1433 give SQLA,1433. Integrated security is
        /// used unless the argument's exact runtime type is SQLAuthConnectionDetailArgs, in which
        /// case the SQL user ID and password are added instead.
        /// </summary>
        public static string ConnectionString(ConnectionDetailArgs details)
        {
            SqlConnectionStringBuilder cstr = new SqlConnectionStringBuilder();
            cstr.ApplicationName = "DatabaseInstallValidator";
            cstr.DataSource = string.Format("{0},{1}", details.SqlInstanceName, details.SqlPort);
            cstr.IntegratedSecurity = details.GetType() != typeof(SQLAuthConnectionDetailArgs);
            cstr.InitialCatalog = "master";
            cstr.ConnectTimeout = 15;

            if (details.GetType() == typeof(SQLAuthConnectionDetailArgs))
            {
                cstr.UserID = ((SQLAuthConnectionDetailArgs)details).SqlUserId;
                cstr.Password = ((SQLAuthConnectionDetailArgs)details).SqlPassword;
            }

            cstr.ToString();

            return cstr.ToString();
        }
    }
}
