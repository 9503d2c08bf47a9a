/*
 * Checks that both the given Windows user and the sa login hold the sysadmin server role. IsValid
 * validates the server name and port, opens a connection built by
 * ConnectivityTest.ConnectionString, runs sp_helpsrvrolemember for sysadmin, and scans the
 * MemberName column for both names. The connection is kept in the SqlConnection property, closed
 * in IsValid's finally block, and closed again by Dispose if still open.
 */
using System;
using System.Data.SqlClient;
using DatabaseInstallValidator.ArgumentTypes;
using DatabaseInstallValidator.Interfaces;
using System.Collections.Generic;

namespace DatabaseInstallValidator.Tests
{
    public class SysadminTest : TestBase
    {
        #region Properties

        /// <summary>
        /// Exposes the last connection IsValid created; only this class can replace it.
        /// </summary>
        public SqlConnection SqlConnection { get; private set; }

        #endregion


        #region Data members

        private ConnectionDetailArgs ConnectionDetails;
        private ImpersonationDetailArgs ImpersonationDetails = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the details null, so IsValid reports the input-parameter error and returns false.
        /// </summary>
        public SysadminTest()
        {
            CanContinue = false;
        }

        public SysadminTest(ConnectionDetailArgs args, ImpersonationDetailArgs imps)
        {
            ConnectionDetails = args;
            ImpersonationDetails = imps;
        }

        #endregion

        #region Abstract class implementation

        public override bool IsValid()
        {
            var isValid = true;

            if (ConnectionDetails == null ||
                (ConnectionDetails == TestArgs.Empty))
            {
                MessageCollector.Instance.
                    Add(SeverityType.Critical, "Incorrect specification of input parameters. Class: {0}", typeof(ConnectivityTest).Name);
                return false;
            }


            // Name and port are both checked before the result is used, so both problems can be
            // reported together.
            if (string.IsNullOrEmpty(ConnectionDetails.SqlInstanceName))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "SQL Server Name was not specified");
                isValid = false;
            }

            if (string.IsNullOrEmpty(ConnectionDetails.SqlPort))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "SQL Port was not specified");
                isValid = false;
            }
            else
            {
                var number = -1;
                // Example: "1433" passes, "70000" fails the range check, and "14a3" fails the
                // parse.
                if (!Int32.TryParse(ConnectionDetails.SqlPort, out number) || (number < 0 || number > 65535))
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Incorrect SQL Port was specified: {0}", ConnectionDetails.SqlPort);
                    isValid = false;
                }
            }
            if (isValid)
            {
                var isSysadmin = false;
                bool isDBOSysadmin = false;
                var user = string.Format(@"{0}\{1}", ImpersonationDetails.Domain, ImpersonationDetails.User).ToLower();

                try
                {
                    SqlConnection = new SqlConnection(ConnectivityTest.ConnectionString(ConnectionDetails));
                    
                    SqlConnection.Open();
                    var command = new SqlCommand("exec sp_helpsrvrolemember 'sysadmin'", SqlConnection);
                    var reader = command.ExecuteReader();
                    // The reader is closed in its own finally block, so it is released even if
                    // reading a row throws.
                    try
                    {
                        while (reader.Read())
                        {
                            if (reader["MemberName"].ToString().ToLower().Equals(user))
                            {
                                isSysadmin = true;
                            }
                            if (string.Compare(reader["MemberName"].ToString(), "sa", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                //Multiple DBO users are support by SQL Server. We dont validate dbo name.
                                isDBOSysadmin = true;
                            }
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                catch (SqlException e)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "Error occurred while establishing a connection to SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    if (e.Errors != null)
                    {
                        foreach (SqlError sqlErr in e.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", sqlErr.Message);
                        }
                    }
                    isValid = false;
                }
                catch (Exception e)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "Error occurred while establishing a connection to SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, e.Message);
                    isValid = false;
                }
                finally
                {
                    if (SqlConnection != null)
                    {
                        if (SqlConnection.State != System.Data.ConnectionState.Closed)
                        {
                            SqlConnection.Close();
                        }
                    }
                }


                // These checks also run after a connection error. Both flags are then still false,
                // so both role messages are added to the connection error.
                if (!isSysadmin)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "The user {0} does not have the sysadmin role on the SQL Server {1} at port {2}.", user, ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    isValid = false;
                }
                
                if (!isDBOSysadmin)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "DBO user {0} does not have the sysadmin role on the SQL Server {1} at port {2}.", "'sa'", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    isValid = false;
                }
            }

            return isValid;
        }

        #endregion
        /// <summary>
        /// A null list is ignored; otherwise the test adds itself once per call.
        /// </summary>
        public override void Register(ref System.Collections.Generic.List<IValidate> tests)
        {
            if (tests != null)
            {
                tests.Add(this);
            }
        }
        /// <summary>
        /// Only an open connection is closed, so calling this after IsValid's own cleanup does
        /// nothing more.
        /// </summary>
        public override void Dispose()
        {
            if (SqlConnection != null)
            {
                if (SqlConnection.State != System.Data.ConnectionState.Closed)
                {
                    SqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Builds a Windows-authentication string for the master database with a 15-second connect
        /// timeout; DataSource joins name and port with a comma, for example SQLHOST,1433.
        /// </summary>
        public static string ConnectionString(ConnectionDetailArgs details)
        {

            return new SqlConnectionStringBuilder
            {
                ApplicationName = "DatabaseInstallValidator",
                DataSource = string.Format("{0},{1}", details.SqlInstanceName, details.SqlPort),
                IntegratedSecurity = true,
                InitialCatalog = "master",
                ConnectTimeout = 15
            }.ToString();

        }
    }
}
