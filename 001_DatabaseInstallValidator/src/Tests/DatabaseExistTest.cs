/*
 * Checks that a specific database is installed by connecting with integrated security to a fixed
 * catalog and passing only if its dbversion table returns at least one row. It reuses
 * ConnectivityTest's parameter check and SqlConnection property but hides test and
 * ConnectionString with new members. The calls in its own IsValid bind to these hiding versions
 * because they are resolved against this class at compile time.
 */
using System;
using System.Data.SqlClient;
using DatabaseInstallValidator.ArgumentTypes;
using System.Data;

namespace DatabaseInstallValidator.Tests
{
    /// <summary>
    /// Checks if the framwork database exists on the SQL server
    /// since this test uses the SQL connection and derives from ConnectivityTest
    /// few functions from the base class are here to avoid the problems
    /// Error could happen when you have DataSource property assigned
    /// and you try to reassigned the value. 
    /// To avoid it we are overriding those function here.
    /// </summary>
    class DatabaseExistTest : ConnectivityTest
    {
        /// <summary>
        /// Like the base constructor that takes details, this leaves CanContinue at its TestBase
        /// value.
        /// </summary>
        public DatabaseExistTest(ConnectionDetailArgs args)
        {
            ConnectionDetails = args;
        }

        /// <summary>
        /// Extend Connectivity Test IsValid
        /// Connects to the Framework database and checks
        /// that its version info can be read
        /// </summary>
        public override bool IsValid()
        {
            // Follows the same validate, open, test and close sequence as the base IsValid, but
            // logs no code page and reports errors as coming from the Framework Database.
            bool result = validateParams();

            MessageCollector.Instance.Add(SeverityType.Informational, "Starting Database Exist test");

            if (result)
            {
                try
                {
                    SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
                    // The logged string holds no credentials, because this class's
                    // ConnectionString never adds a user ID or password.
                    MessageCollector.Instance.Add(SeverityType.Informational, "Opening connection to {0}", SqlConnection.ConnectionString);
                    SqlConnection.Open();
                    result = test();
                }
                catch (SqlException ex)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to the Framework Database SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
                    if (ex.Errors != null)
                        foreach (SqlError err in ex.Errors)
                        {
                            MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", err.Message);
                        }
                    result = false;
                }
                catch (Exception ex)
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while establishing a connection to the Framework Database SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, ex.Message);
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

        /// <summary>
        /// Passes only when the query returns at least one row. An empty table fails with a
        /// Critical message, and a missing table or another SQL error fails through the
        /// SqlException branch with each server error logged.
        /// </summary>
        protected new bool test()
        {
            try
            {
                string query = @"select * from dbversion";
                MessageCollector.Instance.Add(SeverityType.Informational, "Creating new SQL command {0}.", query);
                SqlCommand command = new SqlCommand(query, SqlConnection);
                MessageCollector.Instance.Add(SeverityType.Informational, "Executing command");
                SqlDataReader dataReader = command.ExecuteReader();
                int numRows = 0;
                using (DataTable dt = new DataTable())
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "Loading query result in to the data table.");
                    // DataTable.Load consumes the reader to fill the table, and the row count is
                    // taken before the table is disposed.
                    dt.Load(dataReader);
                    numRows = dt.Rows.Count;
                    MessageCollector.Instance.Add(SeverityType.Informational, "Query returned {0} row(s).", numRows);

                }
                if (numRows > 0)
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "The Framework Database is installed.");
                    return true;
                }
                else
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "The Framework Database is NOT installed.");
                    return false;
                }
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
            catch (Exception ex)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unlike the base method, integrated security is always on and no credentials are ever
        /// added, even when SQLAuthConnectionDetailArgs are passed; the catalog is also fixed here
        /// instead of master.
        /// </summary>
        public static new string ConnectionString(ConnectionDetailArgs details)
        {
            SqlConnectionStringBuilder cstr = new SqlConnectionStringBuilder();
            cstr.ApplicationName = "DatabaseInstallValidator";
            cstr.DataSource = string.Format("{0},{1}", details.SqlInstanceName, details.SqlPort);
            cstr.IntegratedSecurity = true;
            cstr.InitialCatalog = "bpmaindb";
            cstr.ConnectTimeout = 15;

            return cstr.ToString();
        }
    }
}
