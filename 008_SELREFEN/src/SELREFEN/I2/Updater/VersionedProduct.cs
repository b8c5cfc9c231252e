using System.Xml.Serialization;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// The element text is the product name and the version attribute the minimum version, as in
    /// &lt;Product version="1.2"&gt;Name&lt;/Product&gt;.
    /// </summary>
    public class VersionedProduct
    {
        private string name;
        [XmlText]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlAttribute("version")]
        public string VersionString
        {
            get
            {
                return version == null ? null : version.ToString();
            }
            // A missing attribute leaves Version null.
            set
            {
                version = Install.ParseVersion(value);
            }
        }

        private System.Version version;
        [XmlIgnore]
        public System.Version Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// XmlSerializer needs this constructor.
        /// </summary>
        public VersionedProduct()
        {
        }

        public VersionedProduct(string name, System.Version version)
        {
            this.name = name;
            this.version = version;
        }        
    }
}
