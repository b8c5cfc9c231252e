using System;
using System.Xml.Serialization;


namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// Gives the root element name ProductInstall.
    /// </summary>
    [XmlType("ProductInstall")]
    public class InstallManifest
    {
        private string name;
        [XmlElement("Name")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlElement("Version")]
        public string VersionString
        {
            get
            {
                return version == null ? null : version.ToString();
            }
            set
            {
                version = Install.ParseVersion(value);
            }
        }

        private Version version;
        [XmlIgnore]
        public Version Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// These are the versions this update upgrades from. An absent or empty list marks a full
        /// install.
        /// </summary>
        private string[] updates;
        [XmlArray("Updates")]
        [XmlArrayItem("Version", typeof(string))]
        public string[] Updates
        {
            get { return updates; }
            set { updates = value; }
        }

        private VersionedProduct[] requires;
        [XmlArray("Requires")]
        [XmlArrayItem("Product", typeof(VersionedProduct))]
        public VersionedProduct[] Requires
        {
            get { return requires; }
            set { requires = value; }
        }

        /// <summary>
        /// Parsed with DateTime.Parse in the current culture. Without the element, applyDate stays
        /// MinValue, so the update is always due.
        /// </summary>
        [XmlElement("ApplyDate")]
        public string ApplyDate
        {
            get { return applyDate.ToString(); }
            set { applyDate = DateTime.Parse(value); }
        }

        /// <summary>
        /// Defaults to true when the element is absent.
        /// </summary>
        private bool stopClient = true;
        [XmlElement("StopClient")]
        public bool StopClient
        {
            get { return stopClient; }
            set { stopClient = value; }
        }

        [XmlElement("ContinueOnError")]
        public bool ContinueOnError
        {
            get;
            set;
        }

        private DateTime applyDate = DateTime.MinValue;

        [XmlIgnore]
        public bool IsTimeToProcess
        {
            get { return applyDate < DateTime.Now; }
        }
    }
}
