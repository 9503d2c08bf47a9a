namespace SRCommon
{
    /// <summary>Marks an item built from the detector's configuration (the detection handlers).</summary>
    public interface IConfigBuildItem
    {
    }
}
