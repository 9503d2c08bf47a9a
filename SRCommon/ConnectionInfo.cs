namespace SRCommon
{
    /// <summary>The machine to detect and the credentials to reach it; an empty machine name means this one.</summary>
    public class ConnectionInfo
    {
        public ConnectionInfo() : this(string.Empty, string.Empty, string.Empty)
        {
        }

        public ConnectionInfo(string machineName, string userName, string password)
        {
            MachineName = machineName;
            UserName = userName;
            Password = password;
        }

        public string MachineName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
