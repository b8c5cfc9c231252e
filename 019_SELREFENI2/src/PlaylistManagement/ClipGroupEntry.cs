/*
 * One entry element of a clip group. Only code and required come from XML; FileNames and Order are
 * ignored by the serializer and must be filled in by other code. Exists reports whether the entry
 * has usable files on disk.
 */
using System.Collections.Generic;

using System.IO;
using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement
{
    [XmlType(TypeName = "entry")]
    public class ClipGroupEntry
    {
        [XmlAttribute(AttributeName="code")]
        public string Code { get; set; }

        private List<string> fileNames = new List<string>();
        [XmlIgnore]
        public List<string> FileNames
        {
            get { return fileNames; }
            set { fileNames = value; }
        }

        [XmlAttribute(AttributeName = "required")]
        public bool Required { get; set; }

        [XmlIgnore]
        public int Order { get; set; }

        public bool Exists()
        {
            foreach (string file in FileNames)
                if (!File.Exists(file))
                    return false;
            // Reached only when every listed file exists, so an empty FileNames list returns false
            // rather than true.
            return (FileNames.Count > 0);
        }
    }
}
