/*
 * Verifies that a login belongs to the server roles this validator requires, reading memberships
 * from sys.server_role_members over a connection opened in IsValid. IsValid validates parameters,
 * opens the connection while logging a password-masked copy of its string, runs test(), and closes
 * the connection in finally. test() joins the role names into one semicolon-separated string and
 * checks it. bulkadmin is needed for every account type, and when accountType is exactly "DMSA",
 * sysadmin and processadmin are needed too.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests.SharedTests
{
	class FixedServerRolesTest : ConnectivityTest
	{
		#region Properties
		public string accountType { get; set; }
		public string userName { get; set; }
		#endregion Properties

		/// <summary>
		/// accountType selects the stricter DMSA rule set in test(). userName is the login whose
		/// server role memberships are read.
		/// </summary>
		public FixedServerRolesTest(ArgumentTypes.ConnectionDetailArgs args, string accountType, string userName)
			: base(args)
		{
			this.accountType = accountType;
			this.userName = userName;
		}

		#region Override implementations

		/// <summary>
		/// If validateParams fails, no database work is done and the method returns false.
		/// </summary>
		public override bool IsValid()
		{
			var valid = false;
			valid = validateParams();

			MessageCollector.Instance.Add(SeverityType.Informational,
				"Starting Fixed Server Roles test");

			if (valid)
			{
				try
				{
					SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
					// A separate builder copy has its password masked for the log, so the
					// connection still opens with the real credentials.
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
					// Must precede the general Exception handler because SqlException derives from
					// Exception. Each SqlError is logged individually.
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
					// Closes only a connection that exists and is not already Closed, which covers
					// an Open that threw.
					if (SqlConnection != null && SqlConnection.State != System.Data.ConnectionState.Closed)
						SqlConnection.Close();
				}
			}

			return valid;
		}

		#endregion Override Implementations

		/// <summary>
		/// Requires the SqlConnection opened by IsValid. Exceptions are logged and reported as
		/// false rather than rethrown.
		/// </summary>
		protected bool test()
		{
			try
			{
				// SUSER_ID maps the login name to its server principal id, and SUSER_NAME turns
				// each role id back into a name. Each row is therefore one server role the login
				// is a direct member of.
				var commandText =
					"SELECT SUSER_NAME(rm.role_principal_id) AS [member_of_svr_role] FROM sys.server_role_members rm WHERE rm.member_principal_id = SUSER_ID(@userName)";

				MessageCollector.Instance.Add(SeverityType.Informational,
					"Fixed Server Roles Creating new SQL command {0}.", commandText);

				var cmd = new SqlCommand(commandText){Parameters = {{"@userName", System.Data.SqlDbType.NVarChar}}};
				cmd.Parameters["@userName"].Value = userName;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.Connection = SqlConnection;

				var reader = cmd.ExecuteReader();
				var result = new System.Text.StringBuilder();

				// No rows means the login is in no server role, or SUSER_ID found no such login,
				// and the test fails immediately.
				if (reader != null && reader.HasRows)
					while (reader.Read())
						result.Append(reader[0] + ";");
				else
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The provided user doesn't have any roles defined!");
					return false;
				}

				reader.Close();

				// The checks are case-sensitive substring tests on the joined text and run in
				// order. The first missing role ends the test, so only that one is reported. For
				// example, a DMSA login with 'bulkadmin;sysadmin;' passes the first two checks and
				// fails on processadmin.
				if (!result.ToString().Contains("bulkadmin"))
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The 'bulkadmin' role is missing!");
					return false;
				}

				// The comparison is exact and case-sensitive. Any other value, including null,
				// gets only the bulkadmin rule.
				if (accountType == "DMSA")
				{
					if (!result.ToString().Contains("sysadmin"))
					{
						MessageCollector.Instance.Add(SeverityType.Critical,
							"The 'sysadmin' is required for the DMSA account but is missing!");
						return false;
					}

					if (!result.ToString().Contains("processadmin"))
					{
						MessageCollector.Instance.Add(SeverityType.Critical,
							"The 'processadmin' is required for the DMSA account but is missing!");
						return false;
					}
				}

				// The full semicolon-joined role list is logged only when every required role was
				// found.
				MessageCollector.Instance.Add(SeverityType.Informational,
					"Fixed Server Roles = {0}", result.ToString());

				return true;
			}
			catch (SqlException ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical,
					"Error occurred while trying to get Fixed Server Roles");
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
