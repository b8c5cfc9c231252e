/*
 * Describes one reference to data, read from a Ref XML element by XmlSerializer through
 * CreateFromNode. Name, key, data type, template, sub type, lookup flag and map size arrive as
 * attributes. Setting MapSize parses a "width,height" string and derives the aspect ratio and two
 * dimensions, each rounded to 256, 512 or 1024. Members marked XmlIgnore are not read from XML, so
 * ResolvedKey, Data, ImageSeq and AllFieldsRequired are set through their properties after
 * loading.
 */
using System;
using System.Xml.Serialization;
using System.Xml;


using SELREFEN.I2.Util;

namespace SELREFEN.I2.PlaylistManagement
{
    [XmlType("Ref")]
    public class DataRef
    {
        private string name;
        [XmlAttribute("name")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string key;
        [XmlAttribute("key")]
        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        private string dataType;
        [XmlAttribute("dataType")]
        public string DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }


        /// <summary>
        /// Stays false when the noLookupRequired attribute is absent from the element.
        /// </summary>
        private bool noLookupRequired = false;
        [XmlAttribute("noLookupRequired")]
        public bool NoLookupRequired
        {
            get { return noLookupRequired; }
            set { noLookupRequired = value; }
        }

        private string template;
        [XmlAttribute("template")]
        public string Template
        {
            get { return template; }
            set { template = value; }
        }

        private string subType;
        [XmlAttribute("subType")]
        public string SubType
        {
            get { return subType; }
            set { subType = value; }
        }

        private string mapSize;
        [XmlAttribute("mapSize")]
        public string MapSize
        {
            get { return mapSize; }
            set
            {
                mapSize = value;
                // Expects at least two comma-separated integers. A null value, a value without a
                // comma, or non-numeric parts make this setter throw, and that fails the whole
                // deserialization.
                string[] parts = mapSize.Split(new char[] { ',' });
                int origW = int.Parse(parts[0]);
                int origH = int.Parse(parts[1]);
                // The ratio uses the original sizes, before rounding. "600,300" gives 2.0, while
                // width and height become 512 and 256. A height of zero gives infinity, or NaN
                // when the width is also zero, because the division is done on floats.
                mapWHRatio = (float)origW / (float)origH;
                mapWidth = this.OptimalMapDimension(origW);
                mapHeight = this.OptimalMapDimension(origH);
            }
        }

        private float mapWHRatio;
        [XmlIgnore]
        public float MapWHRatio
        {
            get { return mapWHRatio; }
        }

        private int mapWidth;
        [XmlIgnore]
        public int MapWidth
        {
            get { return mapWidth; }
        }

        private int mapHeight;
        [XmlIgnore]
        public int MapHeight
        {
            get { return mapHeight; }
        }


        private ImageSequenceDef imageSeq;
        [XmlIgnore]
        public ImageSequenceDef ImageSeq
        {
            get { return imageSeq; }
            set { imageSeq = value; }
        }

        private string resolvedKey;
        [XmlIgnore]
        public string ResolvedKey
        {
            get { return resolvedKey; }
            set { resolvedKey = value; }
        }

        private XmlDocument data;
        [XmlIgnore]
        public XmlDocument Data
        {
            get { return data; }
            set { data = value; }
        }

        private bool allFieldsRequired;
        [XmlIgnore]
        public bool AllFieldsRequired
        {
            get { return allFieldsRequired; }
            set { allFieldsRequired = value; }
        }

        public static DataRef CreateFromNode(XmlNode node) {

            // Deserializes the node through an XmlNodeReader. The MapSize setter runs during this
            // step, so the derived sizes are ready when the instance is returned.
            XmlSerializer xs = new XmlSerializer(typeof(DataRef));
            XmlNodeReader xr = new XmlNodeReader(node);
            DataRef inst = (DataRef)xs.Deserialize(xr);
            return inst;
        }

        /// <summary>
        /// Rounds a size into one of three bands. Above 768 gives 1024, even for 2000. From 385 to
        /// 768 gives 512. Anything up to 384, including zero or a negative size, gives 256.
        /// </summary>
        private int OptimalMapDimension(int sz) {

            if (sz > 768)
                return 1024;

            if (sz > 384)
                return 512;

            return 256;
        }
    }

}
