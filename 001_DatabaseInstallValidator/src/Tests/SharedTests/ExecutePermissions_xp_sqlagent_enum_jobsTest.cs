/*
 * Checks that a login holds an explicit EXECUTE grant on xp_sqlagent_enum_jobs in master, and
 * writes progress and errors to MessageCollector. IsValid runs the inherited validation, opens a
 * connection built from the inherited details, logs that connection string with its password
 * masked, and hands the open connection to test(). It closes the connection in finally whatever
 * the outcome. test() queries the permission catalog for that login and passes only when at least
 * one matching row comes back.
 */
using System;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests.SharedTests
{
	class ExecutePermissions_xp_sqlagent_enum_jobsTest : ConnectivityTest
	{
		#region Properties
		public string accountType { get; set; }
		public string userName { get; set; }
		#endregion Properties

		/// <summary>
		/// The login in userName is resolved to a sid inside the query. args supplies the base
		/// class connection details.
		/// </summary>
		public ExecutePermissions_xp_sqlagent_enum_jobsTest(ArgumentTypes.ConnectionDetailArgs args, string accountType, string userName)
			: base(args)
		{
			this.accountType = accountType;
			this.userName = userName;
		}

		#region Override implementations

		/// <summary>
		/// A false result from validateParams short-circuits the method, so no connection is
		/// opened.
		/// </summary>
		public override bool IsValid()
		{
			var valid = false;
			valid = validateParams();

			MessageCollector.Instance.Add(SeverityType.Informational,
				"Starting Execute Permissions xp_sqlagent_enum_jobs Test");

			if (valid)
			{
				try
				{
					SqlConnection = new SqlConnection(ConnectionString(ConnectionDetails));
					// The builder parses its own copy of the string, so setting its Password
					// affects only the log message and not SqlConnection.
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
					// Catches server-side connection errors before the general handler, as C#
					// requires, and logs every SqlError message after the server name and port.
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
					// Closes the connection only if it was created and is not already Closed, for
					// example when Open failed.
					if (SqlConnection != null && SqlConnection.State != System.Data.ConnectionState.Closed)
						SqlConnection.Close();
				}
			}

			return valid;
		}

		#endregion Override Implementations

		/// <summary>
		/// Runs against the connection IsValid has already opened. It never rethrows: errors are
		/// logged and returned as false.
		/// </summary>
		protected bool test()
		{
			try
			{
				// A row appears only for a GRANT ('G') of EXECUTE ('EX') on xp_sqlagent_enum_jobs
				// to the database principal sharing the login's sid. A login unknown to SUSER_SID
				// yields NULL and therefore no rows.
				var commandText =
					"SELECT OBJECT_NAME(p.major_id) AS [GrantedOn] FROM master.sys.database_permissions p INNER JOIN master.sys.database_principals dp ON p.grantee_principal_id = dp.principal_id WHERE OBJECT_NAME(p.major_id) = 'xp_sqlagent_enum_jobs' AND p.[type] = 'EX' AND p.[state] = 'G' AND dp.[sid] = SUSER_SID(@userName)";

				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_sqlagent_enum_jobs Test Creating new SQL command {0}.", commandText);

				// The login name is sent as a typed NVarChar parameter rather than as part of the
				// command text.
				var cmd = new SqlCommand(commandText){Parameters = {{"@userName", System.Data.SqlDbType.NVarChar}}};
				cmd.Parameters["@userName"].Value = userName;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.Connection = SqlConnection;

				var reader = cmd.ExecuteReader();
				var result = new System.Text.StringBuilder();

				// No rows means the grant is absent, and the method fails. Otherwise each row
				// appends its name, for example 'xp_sqlagent_enum_jobs;'.
				if (reader != null && reader.HasRows)
					while (reader.Read())
						result.Append(reader[0] + ";");
				else
				{
					MessageCollector.Instance.Add(SeverityType.Critical,
						"The provided user is missing execute permissions for the xp_sqlagent_enum_jobs stored procedure!");
					return false;
				}

				reader.Close();

				// At least one row was appended, so the value logged here is always True.
				MessageCollector.Instance.Add(SeverityType.Informational,
					"Execute Permissions xp_sqlagent_enum_jobs = {0}", result.ToString().Length > 0);

				return true;
			}
			catch (SqlException ex)
			{
				MessageCollector.Instance.Add(SeverityType.Critical,
					"Error occurred while trying to get xp_sqlagent_enum_jobs stored procedure execution permissions");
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
