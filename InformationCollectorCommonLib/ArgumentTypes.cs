namespace InformationCollectorCommonLib.ArgumentTypes
{
    /// <summary>The permissions a plug-in is asked to check; the collector fills it from the same arguments.</summary>
    public class PermissionsArgs
    {
    }

    /// <summary>The account the collector impersonates.</summary>
    public class ImpersonationDetailArgs
    {
        public ImpersonationDetailArgs(string domain, string user, string password)
        {
            Domain = domain;
            User = user;
            Password = password;
        }

        public string Domain { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
    }
}
