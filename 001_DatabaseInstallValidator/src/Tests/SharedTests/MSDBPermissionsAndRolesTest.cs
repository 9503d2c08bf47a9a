/*
 * Verifies a login's database role memberships in msdb against a set of required roles that
 * depends on the account type. IsValid validates parameters, opens a connection from the inherited
 * details while logging a password-masked copy of its string, calls test(), and always closes the
 * connection in finally. test() collects every msdb role name of the user's database principal
 * into one semicolon-separated string. It then requires db_datareader and SQLAgentReaderRole, plus
 * I360DBRole and an SSIS/DTS admin role for "DMSA" or I360AppRole for any other account type.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests.SharedTests
{
	class MSDBPermissionsAndRolesTest : ConnectivityTest
	{
		#region Properties
		public string accountType { get; set; }
		public string userName { get; set; }
		#endregion Properties

		/// <summary>
		/// accountType picks which msdb role set is required; only the exact value "DMSA" gets the
		/// DMSA rules. userName is the login matched by sid.
		/// </summary>
		public MSDBPermissionsAndRolesTest(ArgumentTypes.ConnectionDetailArgs args, string accountType, string userName)
			: base(args)
		{
			this.accountType = accountType;
			this.userName = userName;
		}

		#region Override implementations

		/// <summary>
		/// Returns false without contacting the server when validateParams fails.
		/// </summary>
		public override bool IsValid()
		{
			var valid = false;
			valid = validateParams();

			MessageCollector.Instance.Add(SeverityType.Informational,
				"Starting MSDB Permissions And Roles Test");

			if (valid)
			{
				try
				{
					SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
					// Only the builder's copy is masked, so Open still uses the real password.
					var loggedConnection = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
					if (!string.IsNullOrEmpty(loggedConnection.Password))
						loggedConnection.Password = "*****";
					MessageCollector.Instance.Add(SeverityType.Informational,
						"Opening connection to {0}", loggedConnection.ConnectionString);
					SqlConnection.Open();
					valid = test();
				}
				catch (SqlException sqlEx)
				{
					// Handled before the general Exception catch, as C# requires for the derived
					// type. Every SqlError message is logged.
					MessageCollector.Instance.Add(SeverityType.Critical,
						"Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort);
					if (sqlEx.Errors != null)
						foreach (SqlError qlError in sqlEx.Errors)
							MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", qlError.Message);
					valid = false;
				}
				catch (Exception ex)
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"Error occurred while establishing a connection to the SQL Server:\nSQL Server Name: {0}\nSQL Port: {1}\nError:\n{2}", ConnectionDetails.SqlInstanceName, ConnectionDetails.SqlPort, ex.Message);
					valid = false;
				}
				finally
				{
					// Skips Close for a connection that is null or never opened.
					if (SqlConnection != null && SqlConnection.State != System.Data.ConnectionState.Closed)
						SqlConnection.Close();
				}
			}

			return valid;
		}

		#endregion Override Implementations

		/// <summary>
		/// Depends on the open SqlConnection from IsValid. Every exception is logged and turned
		/// into false.
		/// </summary>
		protected bool test()
		{
			try
			{
				// rm links members to roles, dp is the member matched to the login by sid, and r
				// supplies the role name. Each row is one msdb role the user directly belongs to.
				var commandText =
					"SELECT r.name AS [member_of_db_role] FROM msdb.sys.database_role_members rm INNER JOIN msdb.sys.database_principals dp ON rm.member_principal_id = dp.principal_id INNER JOIN msdb.sys.database_principals r ON rm.role_principal_id = r.principal_id WHERE dp.[sid] = SUSER_SID(@userName) ";

				MessageCollector.Instance.Add(SeverityType.Informational,
					"MSDB Permissions And Roles Test Creating new SQL command {0}.", commandText);

				var cmd = new SqlCommand(commandText){Parameters = {{"@userName", System.Data.SqlDbType.NVarChar}}};
				cmd.Parameters["@userName"].Value = userName;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.Connection = SqlConnection;

				var reader = cmd.ExecuteReader();
				var result = new System.Text.StringBuilder();

				// An empty result means the login has no msdb user with any role membership, and
				// the test fails.
				if (reader != null && reader.HasRows)
					while (reader.Read())
						result.Append(reader[0] + ";");
				else
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The provided user doesn't have any MSDB permissions defined!");
					return false;
				}

				reader.Close();

				// Checks are ordered, case-sensitive substring tests on the joined names. The
				// first one that fails returns false, so later missing roles go unreported.
				if (!result.ToString().Contains("db_datareader"))
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The 'db_datareader' permission is missing!");
					return false;
				}

				if (!result.ToString().Contains("SQLAgentReaderRole"))
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The 'SQLAgentReaderRole' permission is missing!");
					return false;
				}

				// For example, 'db_datareader;SQLAgentReaderRole;I360AppRole;' passes for a
				// non-DMSA account, while the same list fails for DMSA at the I360DBRole check.
				if (accountType == "DMSA")
				{
					if (!result.ToString().Contains("I360DBRole"))
					{
						MessageCollector.Instance.Add(SeverityType.Critical,
							"The 'I360DBRole' permission is missing!");
						return false;
					}

					// Either of the two admin role names is enough; the test fails only when both
					// are absent.
					if (!result.ToString().Contains("db_ssisadmin") && !result.ToString().Contains("db_dtsadmin"))
					{
						MessageCollector.Instance.Add(SeverityType.Critical,
							"The 'db_dtsadmin' (For SQL 2005) and  - 'db_ssisadmin' (For SQL 2008 and higher) are missing for the DMSA account!");
						return false;
					}
				}
				else
				{
					// Every non-DMSA value, null included, takes this branch and needs
					// I360AppRole.
					if (!result.ToString().Contains("I360AppRole"))
					{
						MessageCollector.Instance.Add(SeverityType.Critical,
							"The 'I360AppRole' permission is missing!");
						return false;
					}
				}

				// Reached only after every required role was found; the complete joined list is
				// logged.
				MessageCollector.Instance.Add(SeverityType.Informational,
					"SQL Permissions = {0}", result.ToString());

				return true;
			}
			catch (SqlException ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical,
					"Error occurred while trying to get MSDB permissions and roles");
				if (ex.Errors != null)
					foreach (SqlError qlError in ex.Errors)
						MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", qlError.Message);
				return false;
			}
			catch (Exception ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical, "Error: {0}", ex.ToString());
				return false;
			}
		}
	}
}
