/*
 * Reads an installed-components XML file into the nested classes of InstalledComponentsMetaData.
 * ReadInstalledComponentsFromFile opens the file read-only, and XmlSerializer fills an
 * InstalledComponents root. Its Items hold one entry per InstalledComponent element, each with
 * GUID, Version and Name attributes.
 */
using System.IO;
using System.Xml.Serialization;

namespace Syravex.Impact360.HFR_Common
{
    /// <summary>
    /// The components file of an installed bundle (the InstalledComponents path of its registry
    /// entry): one InstalledComponent element per component the bundle installed.
    /// </summary>
    public class InstalledComponentsMetaData
    {
        /// <summary>
        /// The root name and the empty namespace must match the file's root element, or Deserialize
        /// rejects the document.
        /// </summary>
        [XmlRoot("InstalledComponents", Namespace = "", IsNullable = false)]
        public class InstalledComponents
        {
            [XmlElement("InstalledComponent")]
            public InstalledComponentsInstalledComponent[] Items { get; set; }
        }

        public class InstalledComponentsInstalledComponent
        {
            [XmlAttribute()]
            public string GUID { get; set; }

            [XmlAttribute()]
            public string Version { get; set; }

            [XmlAttribute()]
            public string Name { get; set; }
        }
    }

    public static class InstalledComponentsUtils
    {
        public static InstalledComponentsMetaData.InstalledComponents ReadInstalledComponentsFromFile(string file)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(InstalledComponentsMetaData.InstalledComponents));
            // FileMode.Open throws FileNotFoundException for a missing file, and a malformed
            // document makes Deserialize throw InvalidOperationException. The using block closes
            // the stream in every case.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                return (InstalledComponentsMetaData.InstalledComponents)serializer.Deserialize(stream);
            }
        }
    }
}
