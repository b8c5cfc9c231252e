using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// The playlist propterties element parser class.
    /// </summary>
    [XmlType("PlaylistProps")]
    public class PlaylistProperties
    {
        /// <summary>
        /// True if the playlist is active, false otherwise
        /// </summary>
        [XmlAttribute("active")]
        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        /// <summary>
        /// The priority of the playlist
        /// </summary>
        [XmlAttribute("priority")]
        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// The displayBucket of the playlist
        /// </summary>
        [XmlAttribute("displayBucket")]
        public String DisplayBucket
        {
            get { return displayBucket; }
            set { displayBucket = value; }
        }

        /// <summary>
        /// The displayIcon of the playlist
        /// </summary>
        [XmlAttribute("displayIcon")]
        public String DisplayIcon
        {
            get { return displayIcon; }
            set { displayIcon = value; }
        }

        /// <summary>
        /// The displayOrder of the playlist
        /// </summary>
        [XmlAttribute("displayOrder")]
        public int DisplayOrder
        {
            get { return displayOrder; }
            set { displayOrder = value; }
        }

        /// <summary>
        /// The amount of time (in seconds) at which the playlist should start repeating
        /// </summary>
        [XmlAttribute("repeatStart")]
        public int RepeatStart
        {
            get { return repeatStart; }
            set { repeatStart = value; }
        }

        /// <summary>
        /// The amount of elapsed time (in seconds) between repeat events
        /// </summary>
        [XmlAttribute("repeatInterval")]
        public int RepeatInterval
        {
            get { return repeatInterval; }
            set { repeatInterval = value; }
        }

        /// <summary>
        /// The amount of elapsed time (in seconds) where the playlist should be shown only once per transition
        /// </summary>
        [XmlAttribute("duration")]
        public long Duration
        {
            get { return duration; }
            set { duration = value; }
        }

        /// <summary>
        /// The minimum playlist limit
        /// </summary>
        [XmlAttribute("min")]
        public long Min
        {
            get { return min; }
            set { min = value; }
        }

        /// <summary>
        /// The maximum playlist limit
        /// </summary>
        [XmlAttribute("max")]
        public long Max
        {
            get { return max; }
            set { max = value; }
        }

        /// <summary>
        /// The step playlist value
        /// </summary>
        [XmlAttribute("step")]
        public long Step
        {
            get { return step; }
            set { step = value; }
        }

        /// <summary>
        /// The exclusive products playlist value
        /// </summary>
        [XmlAttribute("exclusiveProducts")]
        public String ExclusiveProducts
        {
            get { return exclusiveProducts; }
            set 
            { 
                exclusiveProducts = value;
                // The product list is rebuilt on each assignment; setting null throws because
                // Split is called on the value.
                elist.Clear();

                string[] prods = exclusiveProducts.Split(',');
                foreach (string prod in prods)
                {
                    // Entries are trimmed, so "a, b" yields "a" and "b"; an empty attribute yields
                    // one empty entry.
                    elist.Add(prod.Trim());
                }
            }
        }

        /// <summary>
        /// The only show transition once value
        /// </summary>
        [XmlAttribute("onlyShowInTransitionOnce")]
        public bool OnlyShowInTransitionOnce
        {
            get { return onlyShowInTransitionOnce; }
            set { onlyShowInTransitionOnce = value; }
        }

        /// <summary>
        /// Check if the playlist contains the exclusive product
        /// </summary>
        /// <param name="prodName">the exclusive product to check</param>
        public bool containsExclusiveProduct(string prodName)
        {
            // Matching is exact and case-sensitive against the trimmed entries.
            return elist.Contains(prodName);
        }

        /// <summary>
        /// Parse the playlist properties element to produce a playlist properties object
        /// </summary>
        /// <param name="resultNode">the playlist properties XML element</param>
        /// <returns>The playlist properties object</returns>
        public static PlaylistProperties Parse(XmlNode resultNode)
        {
            XmlSerializer ser = new XmlSerializer(typeof(PlaylistProperties));
            string xml = resultNode.OuterXml;
            // The element name must be PlaylistProps to match the XmlType, or deserialization
            // fails.
            return (PlaylistProperties)ser.Deserialize(new StringReader(xml));
        }

        public override string ToString()
        {
            // ExclusiveProducts is not included in this text.
            return "PlaylistProperties(" +
                "active:" + active.ToString() +
                ", priority:" + priority.ToString() +
                ", displayBucket:" + (displayBucket ?? "null") +
                ", displayIcon:" + (displayIcon ?? "null") +
                ", displayOrder:" + displayOrder.ToString() +
                ", duration:" + duration.ToString() +
                ", min:" + min.ToString() +
                ", max:" + max.ToString() +
                ", step:" + step.ToString() +
                ", repeatStart:" + repeatStart.ToString() +
                ", repeatInterval:" + repeatInterval.ToString() +
                ", onlyShowInTransitionOnce:" + onlyShowInTransitionOnce.ToString();

        }

        private bool active;
        private int priority;
        private String displayBucket = "";
        private String displayIcon = "";
        private int displayOrder;
        private int repeatStart;
        private int repeatInterval;
        private long duration;
        private long min;
        private long max;
        private long step;
        private string exclusiveProducts;
        private bool onlyShowInTransitionOnce;
        private List<string> elist = new List<string>();
    }


}
