using System.Security;
using DatabaseInstallValidator.Common;

namespace DatabaseInstallValidator.ArgumentTypes
{
    /// <summary>Base of the arguments a validation step is given; Empty stands for none.</summary>
    public class TestArgs
    {
        public static readonly TestArgs Empty = new TestArgs();
    }

    /// <summary>The SQL Server instance and port to connect to.</summary>
    public class ConnectionDetailArgs : TestArgs
    {
        public ConnectionDetailArgs(string sqlInstanceName, string sqlPort)
        {
            SqlInstanceName = sqlInstanceName;
            SqlPort = sqlPort;
        }

        public string SqlInstanceName { get; private set; }
        public string SqlPort { get; private set; }
    }

    /// <summary>A connection that signs in with a SQL login instead of the Windows account.</summary>
    public class SQLAuthConnectionDetailArgs : ConnectionDetailArgs
    {
        public SQLAuthConnectionDetailArgs(string sqlUserId, string sqlPassword, ConnectionDetailArgs connection)
            : base(connection.SqlInstanceName, connection.SqlPort)
        {
            SqlUserId = sqlUserId;
            SqlPassword = sqlPassword;
        }

        public string SqlUserId { get; private set; }
        public string SqlPassword { get; private set; }
    }

    /// <summary>The Windows account to impersonate; the password is kept as a SecureString.</summary>
    public class ImpersonationDetailArgs : TestArgs
    {
        public ImpersonationDetailArgs(string domain, string user, string password)
        {
            Domain = domain;
            User = user;
            Password = Helper.SetPassword(password);
        }

        public string Domain { get; private set; }
        public string User { get; private set; }
        public SecureString Password { get; private set; }
    }

    /// <summary>The folders for the database files, and whether the SQL Server is on this machine.</summary>
    public class DBLocationDetailArgs : TestArgs
    {
        public DBLocationDetailArgs(string dataDir, string logDir, bool isLocal)
        {
            DataDir = dataDir;
            LogDir = logDir;
            IsLocal = isLocal;
        }

        public string DataDir { get; private set; }
        public string LogDir { get; private set; }
        public bool IsLocal { get; private set; }
    }
}
