/*
 * Verifies that a login has been granted EXECUTE on xp_msver in master, and records each step in
 * MessageCollector. IsValid validates the inherited parameters, opens a connection whose password
 * is masked in the log, and delegates the permission check to test() while that connection is
 * open. The connection is closed in finally, whatever test() reports. test() queries the
 * permission catalog, treats any returned row as proof of the grant, and converts its own
 * exceptions into a false result.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests.SharedTests
{
	class ExecutePermissions_xp_msverTest : ConnectivityTest
	{
		#region Properties
		public string accountType { get; set; }
		public string userName { get; set; }
		#endregion Properties

		/// <summary>
		/// userName names the login checked against the grantee sid; args feeds the base class
		/// connection details.
		/// </summary>
		public ExecutePermissions_xp_msverTest(ArgumentTypes.ConnectionDetailArgs args, string accountType, string userName)
			: base(args)
		{
			this.accountType = accountType;
			this.userName = userName;
		}

		#region Override implementations

		/// <summary>
		/// Returns false straight away, without opening a connection, when validateParams rejects
		/// the inputs.
		/// </summary>
		public override bool IsValid()
		{
			var valid = false;
			valid = validateParams();

			MessageCollector.Instance.Add(SeverityType.Informational,
				"Starting Execute Permissions xp_msver Test");

			if (valid)
			{
				try
				{
					SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
					// Masking happens on a separate builder, so the real password stays in
					// SqlConnection.ConnectionString and only the logged copy shows asterisks.
					var loggedConnection = new SqlConnectionStringBuilder(SqlConnection.ConnectionString);
					if (!string.IsNullOrEmpty(loggedConnection.Password))
						loggedConnection.Password = "*****";
					MessageCollector.Instance.Add(SeverityType.Informational,
						"Opening connection to {0}", loggedConnection.ConnectionString);
					// Open comes after the log entry, so the target server is already recorded if
					// the connection attempt throws.
					SqlConnection.Open();
					valid = test();
				}
				catch (SqlException sqlEx)
				{
					// This handler must stay above the general Exception handler because
					// SqlException derives from it. Every SqlError in the collection is written
					// out individually.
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
					// Closing only a connection that is not Closed avoids acting on one that
					// failed to open.
					if (SqlConnection != null && SqlConnection.State != System.Data.ConnectionState.Closed)
						SqlConnection.Close();
				}
			}

			return valid;
		}

		#endregion Override Implementations

		/// <summary>
		/// Needs the open SqlConnection from IsValid. Failures are logged and reported as false
		/// instead of being rethrown.
		/// </summary>
		protected bool test()
		{
			try
			{
				// Only rows with type 'EX' and state 'G' for xp_msver count, and the grantee's sid
				// must equal SUSER_SID of the given login. An unknown login gives NULL, so no row
				// matches.
				var commandText =
					"SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_msver' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";

				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_msver Test Creating new SQL command {0}.", commandText);

				// The NVarChar parameter carries the login name, so it never becomes part of the
				// SQL text.
				var cmd = new SqlCommand(commandText){Parameters = {{"@userName", System.Data.SqlDbType.NVarChar}}};
				cmd.Parameters["@userName"].Value = userName;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.Connection = SqlConnection;

				var reader = cmd.ExecuteReader();
				var result = new System.Text.StringBuilder();

				// An empty result means no grant was found and fails at once. With rows present,
				// each object name is appended, for example 'xp_msver;'.
				if (reader != null && reader.HasRows)
					while (reader.Read())
						result.Append(reader[0] + ";");
				else
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The provided user is missing execute permissions for the xp_msver stored procedure!");
					return false;
				}

				reader.Close();

				// The builder holds at least one ';' here, so this always logs True.
				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_msver = {0}", result.ToString().Length > 0);

				return true;
			}
			catch (SqlException ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical,
					"Error occurred while trying to get xp_msver stored procedure execution permissions");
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
