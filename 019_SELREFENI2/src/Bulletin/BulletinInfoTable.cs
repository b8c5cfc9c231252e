/*
 * Reads the bulletin configuration XML, validated against its schema, into a dictionary of
 * BulletinInfo entries keyed by their Key and held in a FileObjectCache. The loader also fills
 * three scalar settings as a side effect. Every public member therefore calls cache.Get(path)
 * before reading anything, which gives the cache the chance to run Loader first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SELREFEN.SE.Util;
using System.Linq;
using System.Xml;
using SELREFEN.Util.Logging;
using SELREFEN.Util;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.Bulletin
{
    public class BulletinInfoTable
    {
        private int compressThreshold;

        private FileObjectCache<Dictionary<string, BulletinInfo>> cache;
        private string path = Path.Combine(Config.ManagedConfigRoot, "BulletinInfoCfg.xml");
        private string removeActionCd = "";
        private String language = "ENG";

        // ctor
        public BulletinInfoTable()
        {
            // set up the cache
            cache = new FileObjectCache<Dictionary<string, BulletinInfo>>(Loader);
        }

        // properties

        // return treshold
        public int CompressThreshold
        {
            get
            {
                // The result is discarded; the call only lets Loader refresh compressThreshold
                // before it is returned. The same pattern holds for Language and RemoveActionCd.
                cache.Get(path);
                return compressThreshold;
            }
        }

        // Get the language
        public string Language
        {
            get
            {
                cache.Get(path);
                return language;
            }
        }

        // Get RemoveActionCd
        public string RemoveActionCd
        {
            get
            {
                cache.Get(path);
                return removeActionCd;
            }
        }

        // method to retrieve a BulletinInfo from the cache
        public BulletinInfo GetBulletinInfo(string phenomena, string significance, string action)
        {
            Dictionary<string, BulletinInfo> info = cache.Get(path);
            // The key is the three parts joined with no separator, e.g. "TO" + "W" + "NEW" gives
            // "TOWNEW", so it must match how BulletinInfo.Key is built. An unknown key returns
            // null.
            string key = phenomena + significance + action;
            if (info.ContainsKey(key))
            {
                return info[key];
            }
            return null;
        }

        // Loader for info
        Dictionary<string, BulletinInfo> Loader(string fname)
        {
            // load and validate the config file
            string schemaPath = Path.Combine(Config.XmlSchemaRoot, "BulletinInfoCfg.xsd");
            XmlDocument doc = SETools.LoadXmlDocument(fname, schemaPath);
            // compress threshold
            string s = doc.SelectSingleNode("BulletinInfoCfg/CompressThreshold").InnerText;
            // Int32.Parse throws on a non-numeric value. CompressThreshold and RemoveActionCd are
            // read without a null check, while a missing Language falls back to ENG.
            compressThreshold = Int32.Parse(s);
            XmlNode node = doc.SelectSingleNode("BulletinInfoCfg/Language");
            language = (node == null) ? "ENG" : node.InnerText;
            removeActionCd = doc.SelectSingleNode("BulletinInfoCfg/RemoveActionCd").InnerText;

            // load the info
            Dictionary<string, BulletinInfo> dict = new Dictionary<string, BulletinInfo>();
            XmlNodeList nodes = doc.SelectNodes("BulletinInfoCfg/BulletinInfo");
            if (nodes != null)
            {
                foreach (XmlNode xmlNode in nodes)
                {
                    BulletinInfo bulletinInfo = BulletinInfo.CreateFromNode(xmlNode);
                    // Indexer assignment lets a later entry with the same key replace an earlier
                    // one instead of throwing.
                    dict[bulletinInfo.Key] = bulletinInfo;
                }
            }
            return dict;
        }
    }
}
