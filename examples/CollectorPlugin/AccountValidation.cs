// Example plug-in for the information collector: reports the account it runs as and whether the
// collector's log folder can be written by that account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using InformationCollectorCommonLib;

public class AccountValidation
{
    /// <summary>
    /// args[0] must be the collector's main module, or the cast throws. The result holds one entry
    /// per check, keyed by check name.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ExecuteValidation(object[] args)
    {
        var module = (InformationCollectorCommonMainModule)args[0];
        var results = new Dictionary<string, Dictionary<string, string>>();
        results["RUNNING_ACCOUNT"] = Result(WindowsIdentity.GetCurrent().Name, "Success", "");
        // A null log path falls back to "."; GetDirectoryName then gives the parent of the current
        // folder, because the log path is treated as a file.
        string folder = Path.GetDirectoryName(Path.GetFullPath(module.LogPathLocation ?? "."));
        try
        {
            // Writing and then deleting a randomly named empty file tests write access; an
            // exception from either step reports Failure.
            string probe = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            results["LOG_FOLDER_WRITABLE"] = Result(folder, "Success", "");
        }
        catch (Exception ex)
        {
            results["LOG_FOLDER_WRITABLE"] = Result(folder, "Failure", ex.Message);
        }
        return results;
    }

    static Dictionary<string, string> Result(string result, string execution, string reason)
    {
        return new Dictionary<string, string> { { "Test_Result", result }, { "Test_Execution", execution }, { "Test_Reason", reason } };
    }
}
