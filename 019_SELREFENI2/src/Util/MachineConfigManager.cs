using System.Xml;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.Util {

    [XmlRoot]
    public class StarFlags {
        [XmlArrayItem("Flag")]
        public List<String> Flags = new List<String>();
    }

    [XmlRoot]
    public class MachineConfig {
        public String HeadendId;
    }

    /// <summary>
    /// Component to obtain the star flags and headend id
    /// This component caches the machine config from the xml file and
    /// refreshes it automatically when the file changes. The cache can be
    /// disabled at run time if necessary.
    /// </summary>
    public class MachineConfigManager : IMachineConfigManager {

        /// <summary>
        /// The default constructor turns on alwaysReloadCache.
        /// </summary>
        public MachineConfigManager() : this(true) {
        }

        public MachineConfigManager(bool alwaysReloadCache) {
            Log.Debug("new MachineConfigManager alwaysReloadCache={0}", alwaysReloadCache);
            this.alwaysReloadCache = alwaysReloadCache;
            starFlagFile = Path.Combine(Config.ManagedConfigRoot, STAR_FLAGS_FILE);
            machineConfigFile = Path.Combine(Config.ManagedConfigRoot, MACHINE_CONFIG_FILE);
            // The caches are built from the constructor; as the note in GetCache says, a changed
            // file with invalid schema throws.
            GetCache();
        }

        public MachineConfigManager(string starFlagsPath, string machineConfigPath, bool alwaysReloadCache) {
            starFlagFile = starFlagsPath;
            machineConfigFile = machineConfigPath;
            this.alwaysReloadCache = alwaysReloadCache;
            GetCache();
        }

        private void GetCache() {
            // this will throw an exception if file changes and schema is not valid
            Log.Debug("GetCache new FileObjectCache for StarFlagsLoader");
            this.sfCache = new FileObjectCache<StarFlags>(StarFlagsLoader, alwaysReloadCache);

            this.mcCache = new FileObjectCache<MachineConfig>(MachineConfigLoader, alwaysReloadCache);
        }

        /// <summary>
        /// Get the list of flags
        /// </summary>
        /// <returns></returns>
        public IList<string> GetFlags() {
            StarFlags sf = sfCache.Get(starFlagFile);
            if (sf == null || sf.Flags == null) {
                // A fresh empty list is returned for missing data, not the shared cached one.
                return new List<string>();
            }
            else {
                // This is the cached list itself, so changes made by the caller affect later
                // lookups.
                return sf.Flags;
            }
        }

        /// <summary>
        /// Return true if the named star has this flag, false otherwise
        /// </summary>
        /// <param name="flag">the star flag to check for</param>
        /// <returns>true if the star has the flag, false otherwise</returns>
        public bool HasFlag(string flag) {
            StarFlags sf = sfCache.Get(starFlagFile);
            if (sf == null || sf.Flags == null) {
                return false;
            }
            else {
                // Matching is exact and case-sensitive, as in List.Contains.
                return sf.Flags.Contains(flag);
            }
        }

        /// <summary>
        /// Return true if the star has all the flags in the list, false otherwise
        /// </summary>
        /// <param name="flags">list of flags to check for</param>
        /// <returns>true if the star has all the flags in the list, false otherwise</returns>
        public bool HasAllFlags(IList<string> flags) {
            // An empty list returns true.
            foreach (string flag in flags) {
                if (!HasFlag(flag)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get the headend id
        /// </summary>
        /// <returns>the headend id, used in code</returns>
        public string GetHeadendId() {
            MachineConfig mc = mcCache.Get(machineConfigFile);
            // When the file is missing, the loader returns an empty MachineConfig, so this returns
            // null rather than throwing.
            return mc.HeadendId;
        }

        private static StarFlags StarFlagsLoader(String fname) {
            StarFlags sf = new StarFlags();
            // star files may not exist, return empty data structure if not found
            if (System.IO.File.Exists(fname)) {
                XmlDocument flagDoc = SETools.LoadXmlDocument(fname, Path.Combine(Config.XmlSchemaRoot, STAR_FLAGS_XSD));
                XmlNodeList flags = flagDoc.GetElementsByTagName("Flag");
                foreach (XmlNode node in flags) {
                    // InnerXml is used, so markup inside a Flag is kept as text.
                    sf.Flags.Add(node.InnerXml);
                }
            }
            return sf;
        }

        private static MachineConfig MachineConfigLoader(String fname) {
            MachineConfig mc = new MachineConfig();
            // star files may not exist, return empty data structure if not found
            if (System.IO.File.Exists(fname)) {
                try {
                    mc = SETools.DeserializeObject<MachineConfig>(fname);
                }
                catch (Exception ex) {
                    // Only deserialization errors are wrapped; a missing file is not an error.
                    throw new Exception(string.Format("Invalid xml file {0}", fname), ex);
                }
            }
            return mc;
        }
        private const string MACHINE_CONFIG_FILE = "MachineConfig.xml";
        private const string STAR_FLAGS_FILE = "StarFlags.xml";
        private const string STAR_FLAGS_XSD = "StarFlags.xsd";
        bool alwaysReloadCache;

        string starFlagFile;
        string machineConfigFile;

        FileObjectCache<StarFlags> sfCache;
        FileObjectCache<MachineConfig> mcCache;
    }
}
