/*
 * Is the catalog record for one installed product: its name, version, whether the last install
 * left it valid, and when it was installed. The parameterless constructor, which XmlSerializer
 * uses, starts with Valid false. An element missing from the file therefore reads as not valid.
 * History holds earlier records of the same product, newest first, as InstallCatalog.UpdateProduct
 * writes them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SELREFEN.I2.Updater
{
    public class InstalledProduct
    {
        [XmlElement("Name")]
        public string Name
        {
            get;
            set;
        }

        [XmlElement("Version")]
        public string VersionString
        {
            get
            {
                return Version == null ? null : Version.ToString();
            }
            set
            {
                // Going through ParseVersion keeps stored versions four-part, so they compare
                // equal to manifest versions parsed the same way.
                Version = Install.ParseVersion(value);
            }
        }

        [XmlIgnore]
        public Version Version
        {
            get;
            set;
        }

        [XmlElement("Valid")]
        public bool Valid
        {
            get;
            set;
        }

        [XmlElement("InstallDate")]
        public DateTime InstallDate
        {
            get;
            set;
        }

        [XmlArray("History")]
        public List<InstalledProduct> History
        {
            get;
            set;
        }

        public InstalledProduct()
        {
            Valid = false;
        }

        public InstalledProduct(string name, Version version, bool valid, DateTime installDate)
        {
            Name = name;
            Version = version;
            Valid = valid;
            InstallDate = installDate;
        }
    }
}
