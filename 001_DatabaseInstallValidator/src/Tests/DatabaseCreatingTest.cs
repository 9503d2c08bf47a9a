/*
 * Checks that a database can be created in given data and log directories on a SQL Server.
 * CreateFolders, when the location is local, builds each directory one segment at a time through
 * createFolders. IsValid opens a connection and reads an embedded script resource. It uses the
 * script text as a format string, with the quote-escaped data and log directories as arguments 0
 * and 1, and runs the result as one command. SQL errors become Critical messages in
 * MessageCollector; the connection held in the SqlConnection field is closed in IsValid's finally
 * block and again by Dispose if still open.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using DatabaseInstallValidator.ArgumentTypes;
using DatabaseInstallValidator.Interfaces;
using System.Reflection;

namespace DatabaseInstallValidator.Tests
{
    public class DatabaseCreatingTest : TestBase
    {
        #region Data members

        /// <summary>
        /// Kept as a field so Dispose can reach it; IsValid replaces it with a new connection on
        /// each call.
        /// </summary>
        private SqlConnection SqlConnection;
        private ConnectionDetailArgs ConnectionDetails;
        private DBLocationDetailArgs LocationDetails;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves both detail fields null, so IsValid on this instance logs the input-parameter
        /// error and returns false.
        /// </summary>
        public DatabaseCreatingTest()
        {
            CanContinue = false;
        }

        public DatabaseCreatingTest(ConnectionDetailArgs connectionDetails, DBLocationDetailArgs locationDetails)
        {
            LocationDetails = locationDetails;
            ConnectionDetails = connectionDetails;
        }

        #endregion

        /// <summary>
        /// Rejects an empty data or log directory before anything else, creates the data folder
        /// before the log folder, and stops at the first failure. For a remote location it returns
        /// true without touching the file system.
        /// </summary>
        public bool CreateFolders()
        {
            if (string.IsNullOrEmpty(LocationDetails.DataDir))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Data directory was not specified");

                return false;
            }

            if (string.IsNullOrEmpty(LocationDetails.LogDir))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Log directory was not specified");

                return false;
            }

            if (LocationDetails.IsLocal)
            {
                MessageCollector.Instance.
                        Add(SeverityType.Informational, "Creating data folder {0}.", LocationDetails.DataDir);

                if (!createFolders(LocationDetails.DataDir))
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "FAILED to create data folder {0}. Class: {1}", LocationDetails.DataDir, typeof(DatabaseCreatingTest).Name);

                    return false;
                }

                MessageCollector.Instance.
                        Add(SeverityType.Informational, "Creating log folder {0}.", LocationDetails.LogDir);

                if (!createFolders(LocationDetails.LogDir))
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "FAILED to create log folder {0}. Class: {1}", LocationDetails.LogDir, typeof(DatabaseCreatingTest).Name);

                    return false;
                }
            }

            return true;
        }

        #region Abstract class implementation

        public override bool IsValid()
        {
            var isValid = true;

            // A null or empty argument set ends the test here, before any connection is opened.
            if (LocationDetails == null || (LocationDetails == TestArgs.Empty) ||
                ConnectionDetails == null || (ConnectionDetails == TestArgs.Empty))
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Incorrect specification of input parameters. Class: {0}", typeof(DatabaseCreatingTest).Name);
                return false;
            }             

            if (isValid)
            {
                try
                {
                    // The connection string comes from ConnectivityTest.ConnectionString, so
                    // server and authentication settings follow that method.
                    SqlConnection = new SqlConnection(ConnectivityTest.ConnectionString(ConnectionDetails));
                    SqlConnection.Open();
                    // If the resource name does not match an embedded resource, the StreamReader
                    // cannot be built and the failure is reported by the general catch below.
                    using (TextReader reader =
                            new StreamReader(
                                    Assembly.GetExecutingAssembly().
                                    GetManifestResourceStream("DatabaseInstallValidator.Resources.DatabaseCreation.txt")))
                    {
                        // escapeLiteral doubles single quotes, so a directory such as C:\it's\data
                        // is passed as C:\it''s\data and the quote cannot close a quoted T-SQL
                        // string in the script.
                        var cmd = new SqlCommand(
                            string.Format(
                            reader.ReadToEnd(),
                            escapeLiteral(LocationDetails.DataDir),
                            escapeLiteral(LocationDetails.LogDir)),
                            SqlConnection);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (SqlException e)
                {
                    // One exception can carry several errors; each is mapped on its own, so a
                    // single failure may add several messages.
                    if (e.Errors != null)
                    {
                        foreach (SqlError err in e.Errors)
                        {
                            switch (err.Number)
                            {
                                case 262: // Create & Drop database permission denied.
                                case 5133: //    when data/log directory specified is not accessable or does not exit.
                                    // The remote message asks for the directories to exist on the
                                    // server machine, since CreateFolders creates them only for a
                                    // local location.
                                    if (LocationDetails != null && !LocationDetails.IsLocal)
                                    {
                                        MessageCollector.Instance.Add(
                                            SeverityType.Critical,
                                            "The specified location of data or log directories on remote SQL is invalid. Please make sure those directories exist on the remote machine and try again.");
                                    }
                                    else
                                    {
                                        MessageCollector.Instance.Add(
                                            SeverityType.Critical,
                                            "Invalid location of data or log directories specified.");
                                    }
                                    break;

                                case 3701: // sysadmin server role required to drop the database
                                    MessageCollector.Instance.Add(SeverityType.Critical, "Not enough permissions to create/drop database");
                                    break;


                                // This number adds no message of its own, but the test still fails
                                // because isValid is set to false after the loop.
                                case 1802:
                                    break;

                                default:
                                    MessageCollector.Instance.Add(SeverityType.Critical, err.Message);
                                    break;
                            }
                        }
                    }

                    // Any SqlException fails the test, whatever its error numbers.
                    isValid = false;

                }
                catch (Exception e)
                {
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "General error occurred while user permission validation.\nError: {0}", e.Message);
                    isValid = false;
                }
                finally
                {
                    // Closing here releases the connection on success and failure alike; Dispose
                    // checks the state again, so a closed connection is not closed twice.
                    if (SqlConnection != null)
                    {
                        if (SqlConnection.State != System.Data.ConnectionState.Closed)
                        {
                            SqlConnection.Close();
                        }
                    }
                }
            }
            return isValid;
        }



        #endregion

        #region Private methods

        /// <summary>
        /// Null stays null, which string.Format then inserts as an empty string.
        /// </summary>
        private static string escapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Splits on both separator characters and rebuilds the path, creating each missing level
        /// in turn so that every created folder is logged. For C:\Db\Data the segments are C:, Db
        /// and Data, giving C:\, C:\Db and C:\Db\Data. A path whose first segment is empty, such as
        /// one starting with a separator, fails the root check.
        /// </summary>
        private bool createFolders(string path)
        {
            var dirs = new List<string>(path.Split(new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar }));
            if (!Directory.Exists(dirs[0]))
            {
                MessageCollector.Instance.
                    Add(SeverityType.Critical, "The specified root drive '{0}' is invalid.", path);
                return false;
            }
            var tempPath = dirs[0];
            // Without the added backslash Path.Combine would give the drive-relative C:Db instead
            // of C:\Db.
            tempPath += "\\";
            dirs.RemoveAt(0);

            
            // A trailing separator yields an empty last segment; Path.Combine with an empty string
            // leaves the path unchanged, so it does no harm.
            foreach (string s in dirs)
            {
                tempPath = Path.Combine(tempPath, s);
                if (!Directory.Exists(tempPath))
                {
                    try
                    {
                        MessageCollector.Instance.Add(SeverityType.Informational, "Creating folder {0}.", tempPath);
                        Directory.CreateDirectory(tempPath);
                    }
                    catch (Exception e)
                    {
                        MessageCollector.Instance.
                            Add(SeverityType.Critical, "FAILED to create folder {0}.\nError: {1}", tempPath, e.Message);
                        // Folders created before the failure are left in place.
                        return false;
                    }
                }
            }
            return true;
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
        /// Only closes the connection; the instance keeps its details, and IsValid can run again.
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
    }
}
