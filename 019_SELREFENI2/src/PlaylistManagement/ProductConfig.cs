using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;
using SELREFEN.SE.Util;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.I2.Common;
using SELREFEN.I2.Rulesets;
using System.Xml.Serialization;

namespace SELREFEN.I2.PlaylistManagement {
   [XmlType("Config")]
   public class ProductConfig {
      /// <summary>
      /// cached machine configuration definition
      /// </summary>
      private static XmlNode machineConfigDef = null;

      /// <summary>
      /// lock object for machine config load
      /// </summary>
      private static object locker = new object();

      /// <summary>
      /// reset the cached configuration
      /// </summary>
      public static void ResetMachineConfig() {
         // The next LoadConfig call re-reads MachineProductCfg.xml and re-runs its rules, because
         // only the selected ConfigDef node is cached.
         lock(locker) {
            machineConfigDef = null;
         }
      }

      /// <summary>
      /// load the configuration specified by the config file in the config directory
      /// </summary>
      /// <param name="configFiles">specific file to load</param>
      /// <param name="dataViewTimes">Dictionary of times: DataViewTime - Time object</param>
      /// <param name="dal">data access</param>
      /// <returns>created configuration</returns>
      public static ProductConfig LoadConfig(
          IEnumerable<string> configFiles,
          IDictionary<string, string> dataViewTimes,
          DataAccessLayer dal) {

         string configRoot = Config.ManagedConfigRoot;

         XmlDocument doc = null;
         ProductConfig result = new ProductConfig(dataViewTimes);
         // load the machine config first
         try {
            // The lock covers both the cache fill and the copy into the result, so a concurrent
            // reset cannot clear the node between the two steps.
            lock(locker) {
               if(machineConfigDef == null) {
                  doc = new XmlDocument();
                  doc.Load(configRoot + "\\MachineProductCfg.xml");
                  // The machine file's rules run against an empty result, so any key they use must
                  // resolve from dataViewTimes alone.
                  machineConfigDef = GetConfigDef(result, doc, dal, configRoot + "\\MachineProductCfg.xml");
               }
               SetConfigFromElement(result, machineConfigDef);
            }
         } catch(Exception ex) {
            // A failed machine config is logged and loading goes on with the other files, so the
            // result may lack every machine-level key.
            Log.Error("ProductConfig problem loading '{0}' - '{1}')", configRoot + "\\MachineProductCfg.xml", ex.Message);
         }

         // now load the other specified xml files in order
         foreach(string cf in configFiles) {
            // Only a missing file is skipped. Any other load or rule error propagates and aborts
            // the whole load.
            try {
               doc = new XmlDocument();
               doc.Load(cf);
               XmlNode configDef = GetConfigDef(result, doc, dal, cf);
               SetConfigFromElement(result, configDef);
            } catch(FileNotFoundException) {
               // just ignore - this allows setup of packages without requiring the file, and test to turn off files
            }
         }

         return result;
      }

      private int id;
      private Dictionary<string, XmlDocument> recordDictionary = new Dictionary<string, XmlDocument>();
      private Dictionary<string, string> configDictionary = new Dictionary<string, string>();
      private IDictionary<string, string> dataViewTimesDictionary = new Dictionary<string, string>();
      private IDictionary<string, List<Override>> overrideDictionary = new Dictionary<string, List<Override>>();
      /// <summary>
      /// Matches one "{name}" placeholder, braces included. For example, "{a}-{b}" gives "{a}"
      /// first.
      /// </summary>
      private Regex r = new Regex("({[^{]*})");
      private VocalClipManager vcm = new VocalClipManager();

      /// <summary>
      /// create a new instance of ProductConfig
      /// </summary>
      public ProductConfig(IDictionary<string, string> dataViewTimes) {
         // A null argument keeps the empty dictionary, so lookups never need a null check.
         if(dataViewTimes != null) {
            dataViewTimesDictionary = dataViewTimes;
         }
      }

      /// <summary>
      /// find item in config from name
      /// </summary>
      /// <param name="key">config item name</param>
      /// <returns>config item value</returns>
      public string FindKey(string key) {
         return FindKey(key, 0);
      }

      /// <summary>
      /// find XmlDocument record
      /// </summary>
      /// <param name="key">record name</param>
      /// <returns></returns>
      public XmlDocument FindRecord(string key) {
         XmlDocument result = null;
         recordDictionary.TryGetValue(key, out result);
         return result;
      }

      /// <summary>
      /// lookup the data returning the dataref modified to reflect the lookup status
      /// </summary>
      /// <param name="d">dataref to be examined</param>
      public void LoadData(DataRef d, DataAccessLayer dal) {
         string key = d.Key;
         Match m = r.Match(key);
         // A key containing a placeholder is resolved through the config before use, and an
         // unresolvable one is an error.
         if(m.Length > 0) {
            key = FindKey(key);
            if(key == null) {
               throw new PlaylistManagementException(string.Format("Unable resolve key {0} in DataRef", d.Key));
            }
         }

         d.ResolvedKey = key;

         // manufacture a data document if lookup is not required
         if(d.NoLookupRequired) {
            d.Data = new XmlDocument();
            XmlElement e = d.Data.CreateElement(d.DataType);
            d.Data.AppendChild(e);
            XmlElement value = d.Data.CreateElement("value");
            e.AppendChild(value);
            // Keys without placeholders are looked up here as a whole. Placeholder keys already
            // hold their resolved value, which becomes the text of the value element.
            m = r.Match(d.Key);
            if(m.Length == 0) {
               key = FindKey(key);
               if(key == null) {
                  throw new PlaylistManagementException(string.Format("Unable resolve key {0} in DataRef", d.Key));
               }
            }
            value.AppendChild(d.Data.CreateTextNode(key));
         } else {
            XmlDocument found = FindRecord(key);
            // if found, use it
            if(found != null) {
               d.Data = found;
            }

            if(d.Data == null) {
               d.Data = vcm.GetAndBuildAudio(d.DataType, d.ResolvedKey, dal);
            }

            // look up the key in the database passing along format information
            if(d.Data == null) {
               d.Data = dal.Get(d.DataType, key, d.AllFieldsRequired, true);
            }

            // check to see if we are overriding the value - this should be done when data is loaded...
            if(d.Data != null) {
               List<Override> overrides = null;
               // Overrides apply only when the whole key is one placeholder. For example, "{fcst}"
               // gives the label "fcst".
               if(d.Key[0] == '{') {
                  string label = d.Key.Substring(1, d.Key.Length - 2);
                  overrideDictionary.TryGetValue(label, out overrides);
                  if(overrides != null) {
                     // The data is cloned before it is changed, so shared records and cached
                     // documents keep their original values.
                     d.Data = (XmlDocument)d.Data.Clone();
                     foreach(Override override_ in overrides) {
                        XmlNode node = d.Data.SelectSingleNode(d.DataType + "/" + override_.name);
                        if(node != null) {
                           XmlNode overridableAttribute = node.Attributes.GetNamedItem("overridable");
                           // An override only replaces elements whose overridable attribute is
                           // exactly "true".
                           if(overridableAttribute != null && overridableAttribute.Value.Equals("true")) {
                              node.InnerText = override_.value;
                              Log.Info("Overriding '{0}' value to '{1}' for key '{2}'", override_.name, override_.value, label);
                           }
                        }
                     }
                  }
               }
            }
         }
      }

      public Dictionary<string, XmlDocument> RecordDictionary {
         get { return recordDictionary; }
      }

      public int ID {
         get { return id; }
         set { id = value; }
      }

      protected Dictionary<string, string> ConfigDictionary {
         get { return configDictionary; }
      }

      /// <summary>
      /// i counts resolution steps, and both the loop and recursion add to it. After about ten
      /// steps the key is treated as circular and null is returned.
      /// </summary>
      private string FindKey(string key, int i) {
         string origKey = key;
         while(i < 10) {
            i++;
            Match m = r.Match(key);
            if(m.Length > 0) {
               // Placeholders are replaced one at a time, the leftmost first. The loop runs again
               // while any placeholder remains.
               string subKey = FindKey(m.Value.Substring(1, m.Value.Length - 2), i);
               if(subKey == null) {
                  return null;
               }
               key = key.Replace(m.Value, subKey);
               m = r.Match(key);
               if(m.Length == 0) {
                  return key;
               }

            } else {
               string found = CheckDictionaries(key);
               if(found != null) {
                  // A value that itself holds placeholders is resolved by looping rather than
                  // recursing.
                  Match mm = r.Match(found);
                  if(mm.Length > 0) {
                     key = found;
                     // cycle again to check the process in order to save the stack
                     continue;
                  }
               }
               return found;
            }
         }
         Log.Error("ProductConfig error - circular references for key ('{0}')", origKey);
         return null;
      }

      /// <summary>
      /// Config items shadow data view times with the same key.
      /// </summary>
      private string CheckDictionaries(string key) {
         string result = null;

         if(!configDictionary.TryGetValue(key, out result)) {
            dataViewTimesDictionary.TryGetValue(key, out result);
         }
         return result;
      }

      private static string RunRules(ProductConfig config, XmlDocument doc, DataAccessLayer dal) {
         string result;
         // parse the ruleset and create a canned ruleset for evaluation
         using(IRuleset<string> rule = XmlParser.parseRulesetXmlDoc<string>(doc, "ConfigDef", ParseRuleResult)) {

            // extract the datarefs from the document
            XmlNode datarefs = doc.DocumentElement.SelectSingleNode("Ruleset/DataRefs");
            List<DataRef> refs = DeserializeDataRefs(datarefs);

            // substitute back into the global config as we go 
            Dictionary<string, XmlDocument> candidates = new Dictionary<string, XmlDocument>();
            // DataRefs load in document order, and each can use keys set by earlier files. A
            // repeated Name keeps the last data.
            foreach(DataRef d in refs) {
               config.LoadData(d, dal);
               candidates[d.Name] = d.Data;
            }

            result = rule.Evaluate(candidates);
         }
         return result;
      }

      /// <summary>
      /// parse the xml result of the ruleset
      /// </summary>
      /// <param name="resultNode">xml representation of result</param>
      /// <returns>the name of the selected config definition</returns>
      public static string ParseRuleResult(XmlNode resultNode) {
         return ((XmlElement)resultNode).GetAttribute("name");
      }

      private static XmlNode GetConfigDef(ProductConfig config, XmlDocument doc, DataAccessLayer dal, string configFile) {
         string definedIn = RunRules(config, doc, dal);

         // A ruleset result that is null or empty falls back to the "default" section.
         if(string.IsNullOrEmpty(definedIn)) {
            definedIn = "default";
         }

         XmlNode result = null;
         if(definedIn == "default") {
            // With "default", a ConfigDef named "default" or one with no name is accepted. The
            // first in document order wins.
            result = doc.SelectSingleNode("Config/ConfigDef[@name='default']|Config/ConfigDef[not(@name)]");
         } else {
            // The rule result is placed into the XPath unescaped, so a name containing an
            // apostrophe breaks the query.
            result = doc.SelectSingleNode("Config/ConfigDef[@name='" + definedIn + "']");
         }

         if(result == null) {
            Log.Warning(String.Format("ConfigDef \"{0}\" section is not defined in {1}.", definedIn, configFile));
            throw new PlaylistManagementException("no default config found");
         }
         return result;
      }

      private static void SetConfigFromElement(ProductConfig result, XmlNode configDef) {
         string key = null;
         string value = null;
         // find the config items and set them
         foreach(XmlElement item in configDef.SelectNodes("ConfigItems/ConfigItem|ConfigRecords/ConfigRecord")) {
            if(item.Name == "ConfigItem") {
               // Normal key/value config items
               key = item.Attributes.GetNamedItem("key").Value;
               value = item.Attributes.GetNamedItem("value").Value;
               result.ConfigDictionary[key] = value;
               XmlNodeList overrides = item.SelectNodes("override");
               if(overrides != null && overrides.Count > 0) {
                  List<Override> overrideList = new List<Override>();
                  foreach(XmlElement o in overrides) {
                     Override new_override;
                     new_override.name = o.Attributes.GetNamedItem("name").Value;
                     new_override.value = o.Attributes.GetNamedItem("value").Value;
                     if(!String.IsNullOrEmpty(new_override.name) && !String.IsNullOrEmpty(new_override.value)) {
                        overrideList.Add(new_override);
                     }
                  }
                  // Every item resets its override list, so a later file without overrides clears
                  // overrides set by earlier files.
                  result.overrideDictionary[key] = overrideList;
               } else {
                  result.overrideDictionary[key] = null;
               }
            } else {
               // Record items

               // Load the key from the config record node itself (first dataref node is implied, so don't need to load it)
               key = item.Attributes.GetNamedItem("key").Value;

               // refer to the configRecord item for this config document (configFlickDef.xml)

               XmlDocument record = new XmlDocument();
               // Only the record's first child is stored as the record document. Whitespace or
               // comment nodes before it would be imported instead.
               record.AppendChild(record.ImportNode(item.FirstChild, true));
               result.RecordDictionary[key] = record;
            }
         }
      }

      /// <summary>
      /// deserialize the dataref nodes to a array
      /// </summary>
      /// <param name="datarefs">xml nodes containing dataref declarations</param>
      /// <returns>array for dataref references</returns>
      private static List<DataRef> DeserializeDataRefs(XmlNode datarefs) {
         List<DataRef> result = new List<DataRef>();
         if(datarefs == null) {
            return result;
         }

         foreach(XmlNode n in datarefs.SelectNodes("Ref")) {
            result.Add(DataRef.CreateFromNode(n));
         }
         return result;
      }

      private struct Override {
         public string name;
         public string value;
      }
   }
}
