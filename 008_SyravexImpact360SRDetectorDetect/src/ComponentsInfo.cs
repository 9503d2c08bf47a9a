/*
 * XmlSerializer maps a ComponentsInfo root element with no namespace onto Items. Each Component
 * child becomes one ComponentsInfoComponent, whose five attributes fill the string properties of
 * the same name.
 */
namespace Syravex.Impact360.SRDetector.DetectShouldInstall
{
    /// <summary>
    /// The content of a kit (KitContent.xml, KitContent_N_Hotfixes.xml): one Component element per
    /// installable item.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("ComponentsInfo", Namespace = "", IsNullable = false)]
    public class ComponentsInfo
    {
        /// <summary>
        /// When the document has no Component elements, the array is left null rather than empty.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Component")]
        public ComponentsInfoComponent[] Items { get; set; }
    }

    public class ComponentsInfoComponent
    {
        [System.Xml.Serialization.XmlAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string DisplayName { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string Version { get; set; }

        [System.Xml.Serialization.XmlAttribute()]
        public string GUID { get; set; }

        /// <summary>
        /// Like the other attributes, an absent ParentGUID leaves the property null.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string ParentGUID { get; set; }
    }
}
