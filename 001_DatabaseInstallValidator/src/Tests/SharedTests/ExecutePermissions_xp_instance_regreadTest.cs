/*
 * Checks whether a login holds an explicit EXECUTE grant on xp_instance_regread in the master
 * database, and logs progress and failures through MessageCollector. IsValid runs the inherited
 * parameter validation and opens a connection built from the inherited connection details. It then
 * calls test(), which depends on that connection being open, and closes the connection again in
 * its finally block. test() reports success only when the catalog query returns at least one row,
 * and it turns its own exceptions into false.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests.SharedTests
{
	class ExecutePermissions_xp_instance_regreadTest : ConnectivityTest
	{
		#region Properties
		public string accountType { get; set; }
		public string userName { get; set; }
		#endregion Properties

		public ExecutePermissions_xp_instance_regreadTest(ArgumentTypes.ConnectionDetailArgs args, string accountType, string userName)
			: base(args)
		{
			this.accountType = accountType;
			this.userName = userName;
		}

		#region Override implementations

		/// <summary>
		/// When validateParams fails, no server work happens and the method returns false, but the
		/// start message is still logged.
		/// </summary>
		public override bool IsValid()
		{
			var valid = false;
			valid = validateParams();

			MessageCollector.Instance.Add(SeverityType.Informational,
				"Starting Execute Permissions xp_instance_regread Test");

			if (valid)
			{
				try
				{
					SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
					// The builder parses its own copy of the connection string, so masking the
					// password changes only the logged text and not the string used to open the
					// connection.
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
					// SqlException has to be caught before the general Exception handler. Each
					// SqlError is logged on its own line, so replies with several errors keep all
					// of them.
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
					// The state check skips Close when Open never succeeded. The null check covers
					// a SqlConnection that was never assigned.
					if (SqlConnection != null && SqlConnection.State != System.Data.ConnectionState.Closed)
						SqlConnection.Close();
				}
			}

			return valid;
		}

		#endregion Override Implementations

		/// <summary>
		/// Expects SqlConnection to be open already. Every exception here is logged and returned as
		/// false, so the catch blocks in IsValid mainly see connection failures.
		/// </summary>
		protected bool test()
		{
			try
			{
				// 'EX' and 'G' keep only EXECUTE permissions in GRANT state, and the sid match
				// ties the grantee to the login in @userName. If SUSER_SID finds no such login it
				// returns NULL, the comparison never matches, and the result is empty.
				var commandText =
					"SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_instance_regread' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";

				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_instance_regread Test Creating new SQL command {0}.", commandText);

				// The login name goes in as a typed NVarChar parameter rather than being spliced
				// into the SQL text.
				var cmd = new SqlCommand(commandText){Parameters = {{"@userName", System.Data.SqlDbType.NVarChar}}};
				cmd.Parameters["@userName"].Value = userName;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.Connection = SqlConnection;

				var reader = cmd.ExecuteReader();
				var result = new System.Text.StringBuilder();

				// Any row counts as a grant. For example, one matching row builds the text
				// 'xp_instance_regread;'.
				if (reader != null && reader.HasRows)
					while (reader.Read())
						result.Append(reader[0] + ";");
				else
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The provided user is missing execute permissions for the xp_instance_regread stored procedure!");
					return false;
				}

				reader.Close();

				// At least one row has been appended by this point, so the logged flag is always
				// True.
				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_instance_regread = {0}", result.ToString().Length > 0);

				return true;
			}
			catch (SqlException ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical,
					"Error occurred while trying to get xp_instance_regread stored procedure execution permissions");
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
