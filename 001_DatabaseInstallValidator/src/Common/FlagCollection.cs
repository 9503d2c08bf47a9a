using System.Collections.Specialized;

namespace DatabaseInstallValidator.Common
{
    /// <summary>
    /// This is a basic string dictionary used for keeping track of test flags.
    /// </summary>
    public class FlagCollection : StringDictionary
    {
    }
}
