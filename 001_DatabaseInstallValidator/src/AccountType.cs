namespace DatabaseInstallValidator
{
    /// <summary>
    /// The account under test; each value is the Windows logon type it is impersonated with
    /// (0: interactive, then service).
    /// </summary>
    public enum AccountType
    {
        Common = 0,
        InstallationMSA = 2,
        DatabaseMSA = 5
    }
}
