namespace Syravex.Impact360.SRDetector.DetectShouldInstall
{
    /// <summary>A component that a bundle of this SR installed: its GUID, version and name.</summary>
    public class Component
    {
        public Component(string guid, string version, string name)
        {
            GUID = guid;
            Version = version;
            Name = name;
        }

        public string GUID { get; private set; }
        public string Version { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Name, GUID, Version);
        }
    }
}
