namespace InformationCollectorCommonLib.SqlUtils
{
    /// <summary>The SQL settings a plug-in is given; the collector fills it from the same arguments.</summary>
    public class SqlUtils
    {
    }
}
