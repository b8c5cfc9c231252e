/*
 * Holds one headline read from XML. CreateFromNode deserializes an XmlNode whose element is named
 * HeadlineInfo: phenomena, significance, action and type come from attributes, and Priority comes
 * from a child element. Key joins these values into a single identity string. Fields start as
 * empty strings and Headline, so a missing attribute or element keeps that default.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

namespace SELREFEN.I2.Bulletin
{
    [XmlType(TypeName = "HeadlineInfo")]
    public class HeadlineInfo
    {
        #region Enums
        /// <summary>
        /// Serialized in the type attribute by member name, so the XML must use exactly Headline or
        /// MarineHeadline.
        /// </summary>
        public enum HeadlineType
        {
            Headline,
            MarineHeadline
        }
        #endregion
        #region Factory
        public static HeadlineInfo CreateFromNode(XmlNode node)
        {
            // The serializer is built for the whole HeadlineInfo type, so the node must be the
            // HeadlineInfo element itself rather than its parent.
            XmlSerializer serializer = new XmlSerializer(typeof(HeadlineInfo));
            XmlNodeReader reader = new XmlNodeReader(node);
            HeadlineInfo info = (HeadlineInfo)serializer.Deserialize(reader);
            return info;

        }
        #endregion

        #region Properties
        private string phenomena = "";
        private string significance = "";
        private string action = "";
        private HeadlineType type = HeadlineType.Headline;

        [XmlIgnore]
        public string Key
        {
            // The parts are concatenated with no separator, and the enum contributes its name; for
            // example, phenomena "A", significance "B", action "NEW" and type Headline give
            // "ABNEWHeadline".
            get { return Phenomena + Significance + Action + type; }
        }

        [XmlAttribute(AttributeName = "phenomena")]
        public string Phenomena
        {
            get { return phenomena; }
            set { phenomena = value; }
        }

        [XmlAttribute(AttributeName = "significance")]
        public string Significance
        {
            get { return significance; }
            set { significance = value; }
        }

        [XmlAttribute(AttributeName = "action")]
        public string Action
        {
            get { return action; }
            set { action = value; }
        }

        [XmlAttribute(AttributeName = "type")]
        public HeadlineType Type
        {
            get { return type; }
            set { type = value; }
        }

        private string priority = "";
        [XmlElement(ElementName = "Priority")]
        public string Priority
        {
            get { return priority; }
            set { priority = value; }
        }
        #endregion
    }

}
