/*
 * Checks for SSIS by reading, through the server, the setup ProductCode registry values under
 * three SQL Server release keys, and passes when any of them is present. It overrides test, which
 * SSISConnectivityTest.IsValid calls on the connection it has already opened.
 */
using System;
using DatabaseInstallValidator.ArgumentTypes;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests
{
    /// <summary>
    /// Derived from SSISConnectivityTest. The SSIS version check is done after the establishing connection.
    /// </summary>
    public class SSISVersionTest : SSISConnectivityTest
    {



        public SSISVersionTest(ConnectionDetailArgs args, string platform)
            : base(args, platform)
        {
            // Supplies the text of the start message logged by IsValid.
            this.TestCase = "SSIS Validation test";
        }


        protected override bool test()
        {
            try
            {
                //For 2005 the registered name is - "90",for 2008 it is 100,for 2012 it would be "110".
                string cmdText = "DECLARE @ssisVersion2005 NVARCHAR(4000) " +
                    "DECLARE @ssisVersion2008 NVARCHAR(4000) " +
                    "DECLARE @ssisVersion2012 NVARCHAR(4000) " +
                    "EXEC master.dbo.xp_regread    N'HKEY_LOCAL_MACHINE', N'SOFTWARE\\Microsoft\\Microsoft SQL Server\\90\\DTS\\Setup',    N'ProductCode', @ssisVersion2005  OUTPUT,'no_output';  " +
                    "EXEC master.dbo.xp_regread    N'HKEY_LOCAL_MACHINE', N'SOFTWARE\\Microsoft\\Microsoft SQL Server\\100\\DTS\\Setup',    N'ProductCode', @ssisVersion2008  OUTPUT,'no_output'; " +
                    "EXEC master.dbo.xp_regread    N'HKEY_LOCAL_MACHINE', N'SOFTWARE\\Microsoft\\Microsoft SQL Server\\110\\DTS\\Setup',    N'ProductCode', @ssisVersion2012  OUTPUT,'no_output'; " +
                    "SELECT ISNULL(@ssisVersion2005,'') + ISNULL(@ssisVersion2008,'') + ISNULL(@ssisVersion2012,'')  as ssisVersion";

                // The declared variables start as NULL, and ISNULL turns any value left unread
                // into an empty string, so the concatenated result is empty only when none of the
                // three values was read.
                MessageCollector.Instance.Add(SeverityType.Informational, "SSIS Creating new SQL command {0}.", cmdText);

                SqlCommand cmd = new SqlCommand(cmdText); 
                cmd.CommandType = System.Data.CommandType.Text; 
                // Uses the connection IsValid opened; the command itself is created without one.
                cmd.Connection = this.SqlConnection;

                // Example: if only the key under 100 holds a value, the scalar is that ProductCode
                // alone, and it is logged as the installed version.
                object ssisVersion=cmd.ExecuteScalar();
                // A null scalar means no row came back; an empty string means none of the keys was
                // read.
                if (ssisVersion == null || string.IsNullOrEmpty(ssisVersion.ToString()))
                {
                    MessageCollector.Instance.Add(SeverityType.Critical, "SSIS is not installed !");
                    return false;
                }
                else
                {
                    MessageCollector.Instance.Add(SeverityType.Informational, "SSIS installed version = {0}", ssisVersion);
                    return true;
                }
                
            }
            catch (SqlException e)
            {
                // Any SqlException, including one raised by the registry read itself, fails the
                // test.
                MessageCollector.Instance.Add(SeverityType.Critical, "Error occurred while trying to get SSIS version.Check if SSIS is installed!");
                if (e.Errors != null)
                {
                    foreach (SqlError sqlErr in e.Errors)
                    {
                        MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", sqlErr.Message);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", e.ToString());
                return false;
            }
        }
    }
}
