/*
 * Holds the geographic bounds and image file names of one image definition, mapped to and from XML
 * by XmlSerializer. Type and area are attributes of a CMRDef element, while the four corner
 * coordinates and the two file names are child elements. It implements IGeoImageDef through its
 * Type, Area and corner properties. DefaultFileName falls back to FileName when no default was
 * set.
 */
using System;
using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement
{
    [XmlType("CMRDef")]
    public class CMRDef : IGeoImageDef
    {
        private string type;
        [XmlAttribute("type")]
        public string Type {
            get { return type; }
            set { type = value; }
        }

        private string area;
        [XmlAttribute("area")]
        public string Area {
            get { return area; }
            set { area = value; }
        }

        private float lowerLeftLong;
        [XmlElement("LowerLeftLong")]
        public float LowerLeftLong {
            get { return lowerLeftLong; }
            set { lowerLeftLong = value; }
        }

        private float lowerLeftLat;
        [XmlElement("LowerLeftLat")]
        public float LowerLeftLat {
            get { return lowerLeftLat; }
            set { lowerLeftLat = value; }
        }

        private float upperRightLong;
        [XmlElement("UpperRightLong")]
        public float UpperRightLong {
            get { return upperRightLong; }
            set { upperRightLong = value; }
        }

        private float upperRightLat;
        [XmlElement("UpperRightLat")]
        public float UpperRightLat {
            get { return upperRightLat; }
            set { upperRightLat = value; }
        }

        string defaultFileName;
        [XmlElement("DefaultFileName")]
        public string DefaultFileName {
            // Returns the stored default only when one was set, otherwise FileName. A CMRDef with
            // FileName "a.png" and no DefaultFileName reports "a.png" here. Because serialization
            // reads this getter, the written DefaultFileName element then carries that value too.
            get { return defaultFileName ?? fileName; }
            set { defaultFileName = value; }
        }
        
        string fileName;
        [XmlElement("FileName")]
        public string FileName {
            get { return fileName; }
            set { fileName = value; }
        }
    }
}
