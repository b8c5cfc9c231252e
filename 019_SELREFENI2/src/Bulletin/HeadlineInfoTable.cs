using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.Bulletin
{
    /// <summary>
    /// Headline settings read from HeadlineInfoCfg.xml through a file cache, so a changed file
    /// reloads on the next lookup.
    /// </summary>
    public class HeadlineInfoTable
    {
        private FileObjectCache<Dictionary<string, HeadlineInfo>> cache;
        private string path = Path.Combine(Config.ManagedConfigRoot, "HeadlineInfoCfg.xml");

        // ctor
        public HeadlineInfoTable()
        {
            // set up the cache
            cache = new FileObjectCache<Dictionary<string, HeadlineInfo>>(Loader);
        }

        // method to retrieve a HeadlineInfo from the cache, null when none is configured
        public HeadlineInfo GetHeadlineInfo(string phenomena, string significance, string action, string type)
        {
            Dictionary<string, HeadlineInfo> info = cache.Get(path);
            // The key has the form of HeadlineInfo.Key: the codes and the type name joined.
            HeadlineInfo result;
            info.TryGetValue(phenomena + significance + action + type, out result);
            return result;
        }

        // Loader for info
        Dictionary<string, HeadlineInfo> Loader(string fname)
        {
            // load and validate the config file
            XmlDocument doc = SETools.LoadXmlDocument(fname, Path.Combine(Config.XmlSchemaRoot, "HeadlineInfoCfg.xsd"));
            Dictionary<string, HeadlineInfo> dict = new Dictionary<string, HeadlineInfo>();
            foreach (XmlNode xmlNode in doc.SelectNodes("HeadlineInfoCfg/HeadlineInfo"))
            {
                HeadlineInfo headlineInfo = HeadlineInfo.CreateFromNode(xmlNode);
                dict[headlineInfo.Key] = headlineInfo;
            }
            return dict;
        }
    }
}
