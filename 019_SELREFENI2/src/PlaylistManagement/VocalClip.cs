/*
 * A vocalClip element. Only maxDuration and type are read from XML. BuiltDuration, OutFileName,
 * Index and Group are marked XmlIgnore, so they exist only at runtime, are lost on a serialize
 * round trip and must be set by the code that builds the clip.
 */
using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement
{
    [XmlType(TypeName = "vocalClip")]
    public class VocalClip
    {
        private int maxDuration;
        private string fileType;
        private double builtDuration;
        private string outFileName;
        private int index;
        private ClipGroup group;

        [XmlAttribute(AttributeName="maxDuration")]
        public int MaxDuration
        {
            get { return maxDuration; }
            set { maxDuration = value; }
        }

        [XmlAttribute(AttributeName = "type")]
        public string FileType
        {
            get { return fileType; }
            set { fileType = value; }
        }

        /// <summary>
        /// Held as a double, unlike the integer MaxDuration, so a built length can carry a
        /// fractional part.
        /// </summary>
        [XmlIgnore]
        public double BuiltDuration
        {
            get { return builtDuration; }
            set { builtDuration = value; }
        }

        [XmlIgnore]
        public string OutFileName
        {
            get { return outFileName; }
            set { outFileName = value; }
        }

        [XmlIgnore]
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        /// <summary>
        /// A back-reference to the owning ClipGroup; keeping it out of serialization also keeps the
        /// group from being written inside each clip.
        /// </summary>
        [XmlIgnore]
        public ClipGroup Group
        {
            get { return group; }
            set { group = value; }
        }
    }
}
