using Detector.DataManagement;

namespace Detector.DetectorInterface
{
    /// <summary>A detector plug-in: it expands the detection table of the built-in handlers.</summary>
    public interface IExpandDetector
    {
        string Name { get; }
        ExtractedParamsTableWrap ExpandDetector(ExtractedParamsTableWrap detectorTable);
    }
}
