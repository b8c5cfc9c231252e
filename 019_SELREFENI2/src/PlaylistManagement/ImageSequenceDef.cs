using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// One image sequence (radar, satellite) of ImageSequenceDefs.xml: its type and area, the
    /// bounds and pixel size of the full image, the vertical adjustment of its cuts, and the
    /// interval (seconds) and count of its images.
    /// </summary>
    [XmlType("ImageSequenceDef")]
    public class ImageSequenceDef : IGeoImageDef
    {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("area")]
        public string Area { get; set; }

        public float LowerLeftLong { get; set; }
        public float LowerLeftLat { get; set; }
        public float UpperRightLong { get; set; }
        public float UpperRightLat { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        /// <summary>
        /// The cut's pixel rows are divided by it; 1 (no adjustment) when the file gives none.
        /// </summary>
        public double VerticalAdjustment { get; set; } = 1;
        public int Interval { get; set; }
        public int MaxImages { get; set; }
    }
}
