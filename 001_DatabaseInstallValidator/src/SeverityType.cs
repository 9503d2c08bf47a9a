namespace DatabaseInstallValidator
{
    /// <summary>Severity of a collected message; it is written in front of the message text.</summary>
    public enum SeverityType
    {
        Informational,
        Critical,
        Info,
        FailureAudit
    }
}
