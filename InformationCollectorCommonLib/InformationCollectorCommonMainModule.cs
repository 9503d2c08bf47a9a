using DatabaseInstallValidator;
using DatabaseInstallValidator.Common;
using InformationCollectorCommonLib.ArgumentTypes;

namespace InformationCollectorCommonLib
{
    /// <summary>
    /// What the collector is asked to do, set from its /Name=value arguments, and handed to the
    /// plug-in's ExecuteValidation.
    /// </summary>
    public class InformationCollectorCommonMainModule
    {
        public InformationCollectorCommonMainModule()
        {
            ShouldImpersonate = "false";
        }

        [AutoSetMember(Description = "Path of the plug-in assembly")]
        public string AssemblyToLoad { get; set; }

        [AutoSetMember(Description = "True/False - run the plug-in as the given account")]
        public string ShouldImpersonate { get; set; }

        [AutoSetMember(Description = "Domain")]
        public string Domain { get; set; }

        [AutoSetMember(Description = "User")]
        public string User { get; set; }

        [AutoSetMember(Description = "Password")]
        public string Password { get; set; }

        [AutoSetMember(Description = "Windows logon type")]
        public int Logon_Type { get; set; }

        [AutoSetMember(Description = "Log file location")]
        public string LogPathLocation { get; set; }

        public SqlUtils.SqlUtils SqlUtils { get; set; }

        public PermissionsArgs PermissionsArgs { get; set; }

        /// <summary>Writes the collected messages to the log path, or to the console without one.</summary>
        public void Print()
        {
            if (!string.IsNullOrEmpty(LogPathLocation))
                MessageCollector.Instance.Print(LogPathLocation);
            else
                MessageCollector.Instance.Print();
        }
    }
}
