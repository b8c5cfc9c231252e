using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.Rulesets;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.PlaylistManagement
{
    /// <summary>
    /// Builds the playlist of one window from its products. A product is a folder under
    /// ProductRoot holding Product.xml (name, displayName and scene attributes; the scene's data
    /// refs in SceneData/Ref; a rule set whose result is the product's PlaylistProps, evaluated
    /// with the global "iteration") and optionally Product_Cfg.xml for its {key}s. Active products
    /// are taken by priority (1 first) at their min duration while they fit, grown by step up to
    /// max, then repeated if the window allows, to fill the requested duration in frames.
    /// </summary>
    public class DynamicPlaylistEngine : IDynamicPlaylistEngine
    {
        /// <summary>
        /// Image sequence and CMR tables that image data refs resolve against with image cutting.
        /// </summary>
        private GeoImageTable<ImageSequenceDef> imageSeqs;
        private GeoImageTable<CMRDef> cmrs;

        public DynamicPlaylistEngine(GeoImageTable<ImageSequenceDef> imageSeqs, GeoImageTable<CMRDef> cmrs)
        {
            this.imageSeqs = imageSeqs;
            this.cmrs = cmrs;
        }

        public PlaylistInfo BuildPlaylist(PlaylistParameters playlistParameters, IEnumerable<String> prodDirs, bool canRepeatProducts, DataAccessLayer data)
        {
            return BuildPlaylist(playlistParameters, prodDirs, new string[0], new string[0], canRepeatProducts, data, new Dictionary<string, DataRef>());
        }

        public PlaylistInfo BuildPlaylist(PlaylistParameters playlistParameters, IEnumerable<String> prodDirs, IEnumerable<String> bucketList, IEnumerable<String> iconList, bool canRepeatProducts, DataAccessLayer data, Dictionary<string, DataRef> mapDict)
        {
            List<string> buckets = bucketList.ToList();
            List<string> icons = iconList.ToList();
            long target = playlistParameters.Duration;

            List<Product> candidates = new List<Product>();
            foreach (string dir in prodDirs)
            {
                Product product = LoadProduct(Path.Combine(Config.ProductRoot, dir), playlistParameters, data, mapDict);
                if (product != null)
                {
                    int bucket = buckets.IndexOf(product.PlProps.DisplayBucket);
                    if (bucket >= 0)
                        product.BucketOrder = bucket;
                    candidates.Add(product);
                }
            }

            // take the products at their minimum while they fit, skipping exclusive pairs
            List<Product> products = new List<Product>();
            long total = 0;
            foreach (Product p in candidates.OrderBy(c => c.PlProps.Priority))
            {
                if (total + p.PlProps.Min <= target && products.TrueForAll(q => q.isCompatible(p.Name) && p.isCompatible(q.Name)))
                {
                    p.Duration = p.PlProps.Min;
                    total += p.Duration;
                    products.Add(p);
                }
            }

            // grow them a step at a time, in priority order
            for (bool grown = true; grown; )
            {
                grown = false;
                foreach (Product p in products)
                {
                    if (p.PlProps.Step > 0 && p.Duration + p.PlProps.Step <= p.PlProps.Max && total + p.PlProps.Step <= target)
                    {
                        p.Duration += p.PlProps.Step;
                        total += p.PlProps.Step;
                        grown = true;
                    }
                }
            }

            // repeat them while whole repeats fit
            int count = products.Count;
            for (int iteration = 1, added = count; canRepeatProducts && added > 0; iteration++)
            {
                added = 0;
                for (int i = 0; i < count; i++)
                {
                    if (products[i].Duration > 0 && total + products[i].Duration <= target)
                    {
                        products.Add(new Product(products[i], iteration));
                        total += products[i].Duration;
                        added++;
                    }
                }
            }

            // a reload and repeat window may end early: it is reloaded when it ends
            if (products.Count > 0 && total != target && !(playlistParameters.ReloadAndRepeat && total > 0))
                throw new PlaylistManagementException("DynamicPlaylistEngine unable to build playlist at requested duration");

            XmlDocument doc = new XmlDocument();
            XmlElement window = XmlUtil.CreateElement(doc, "Window");
            XmlElement scenes = XmlUtil.CreateElement(window, "Scenes");
            XmlElement sequence = XmlUtil.CreateElement(window, "SceneSequence");
            foreach (Product p in products.OrderBy(p => p.Iteration).ThenBy(p => p.BucketOrder).ThenBy(p => p.PlProps.DisplayOrder))
            {
                string sceneId = p.Iteration == 0 ? p.Name : p.Name + "_" + p.Iteration;
                XmlElement scene = XmlUtil.CreateElement(scenes, "Scene");
                scene.SetAttribute("id", sceneId);
                scene.SetAttribute("path", p.ScenePath);
                if (buckets.Contains(p.PlProps.DisplayBucket))
                    scene.SetAttribute("displayBucket", p.PlProps.DisplayBucket);
                if (icons.Contains(p.PlProps.DisplayIcon))
                    scene.SetAttribute("displayIcon", p.PlProps.DisplayIcon);
                scene.SetAttribute("hideInTransition", p.HideInTransition ? "true" : "false");
                XmlElement refs = XmlUtil.CreateElement(scene, "Refs");
                foreach (DataRef d in p.SceneDataRefs)
                {
                    XmlElement dataRef = XmlUtil.CreateElement(refs, "Ref");
                    dataRef.SetAttribute("name", d.Name);
                    dataRef.SetAttribute("type", d.DataType);
                    dataRef.SetAttribute("resolvedKey", d.ResolvedKey);
                    XmlUtil.CreateAttribute(dataRef, "template", d.Template);
                    dataRef.AppendChild(doc.ImportNode(d.Data.DocumentElement, true));
                }

                XmlElement sceneRef = XmlUtil.CreateElement(sequence, "SceneRef");
                sceneRef.SetAttribute("sceneId", sceneId);
                sceneRef.SetAttribute("duration", p.Duration.ToString());
            }

            return new PlaylistInfo(doc, playlistParameters.Duration, (int)total, playlistParameters.ReloadAndRepeat, products);
        }

        /// <summary>
        /// Returns null for a product that its rule set leaves inactive or whose scene lacks data.
        /// </summary>
        private Product LoadProduct(string dir, PlaylistParameters playlistParameters, DataAccessLayer dal, Dictionary<string, DataRef> mapDict)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(dir, "Product.xml"));
            XmlElement root = doc.DocumentElement;
            Product product = new Product { Name = root.GetAttribute("name"), DisplayName = root.GetAttribute("displayName"), ScenePath = root.GetAttribute("scene") };
            product.Config = ProductConfig.LoadConfig(new string[] { Path.Combine(dir, "Product_Cfg.xml") }, DataViewTimes.BuildDataViewTimes(), dal);

            Dictionary<string, XmlDocument> data = new Dictionary<string, XmlDocument>();
            foreach (XmlNode refNode in root.SelectNodes("Ruleset/DataRefs/Ref"))
            {
                DataRef dataRef = DataRef.CreateFromNode(refNode);
                product.Config.LoadData(dataRef, dal);
                data[dataRef.Name] = dataRef.Data;
            }
            using (IRuleset<PlaylistProperties> ruleset = XmlParser.parseRulesetXmlDoc<PlaylistProperties>(doc, "PlaylistProps", PlaylistProperties.Parse))
            {
                ruleset.AddDefaultModuleGlobal("iteration", playlistParameters.Iteration);
                product.PlProps = ruleset.Evaluate(data);
            }
            if (product.PlProps == null || !product.PlProps.Active)
            {
                Log.Info("DynamicPlaylistEngine: product {0} is not active", product.Name);
                return null;
            }

            foreach (XmlNode refNode in root.SelectNodes("SceneData/Ref"))
            {
                DataRef dataRef = DataRef.CreateFromNode(refNode);
                if (dataRef.DataType == ImageSequenceType)
                {
                    // An image sequence is cut for the scene's map: the image cutter gets it.
                    LoadImageSequence(dataRef, product.Config);
                    if (dataRef.Data != null)
                        mapDict[dataRef.SubType + "|" + dataRef.ResolvedKey] = dataRef;
                }
                else
                    product.Config.LoadData(dataRef, dal);
                if (dataRef.Data == null)
                {
                    Log.Warning("DynamicPlaylistEngine: product {0} left out, no {1} data for key {2}", product.Name, dataRef.DataType, dataRef.ResolvedKey);
                    return null;
                }
                product.SceneDataRefs.Add(dataRef);
            }
            return product;
        }

        private const string ImageSequenceType = "LocalImageSequence";

        /// <summary>
        /// The images of a map's sequence: the newest MaxImages source images of the sequence that
        /// covers the map's center (ImageRoot/&lt;subType&gt;.&lt;area&gt;/), each with the path
        /// its cut gets (ImageCutsRoot/&lt;subType&gt;.&lt;area&gt;/&lt;key&gt;/).
        /// </summary>
        private void LoadImageSequence(DataRef dataRef, ProductConfig config)
        {
            dataRef.ResolvedKey = dataRef.Key.Contains("{") ? config.FindKey(dataRef.Key) : dataRef.Key;
            float[] center = ImageCutter.ConvertCenterPoint(dataRef.ResolvedKey);
            dataRef.ImageSeq = imageSeqs.Find(dataRef.SubType, center[0], center[1]);
            if (dataRef.ImageSeq == null)
            {
                Log.Warning("DynamicPlaylistEngine: no {0} image sequence covers {1}", dataRef.SubType, dataRef.ResolvedKey);
                return;
            }
            string folder = dataRef.SubType + "." + dataRef.ImageSeq.Area;
            string source = Path.Combine(Config.ImageRoot, folder);
            var images = Directory.Exists(source)
                ? new DirectoryInfo(source).GetFiles().OrderByDescending(f => f.Name).Take(dataRef.ImageSeq.MaxImages).OrderBy(f => f.Name)
                : Enumerable.Empty<FileInfo>();
            XmlDocument doc = new XmlDocument();
            XmlElement sequence = XmlUtil.CreateElement(doc, ImageSequenceType);
            XmlElement list = XmlUtil.CreateElement(sequence, "Images");
            foreach (FileInfo image in images)
            {
                XmlUtil.CreateAttribute(XmlUtil.CreateElement(list, "Image"), "path", Path.GetFullPath(Path.Combine(Config.ImageCutsRoot, folder, dataRef.ResolvedKey, image.Name)));
            }
            // The render controller's image clip plays the loop file (the cuts in order, one a line)
            // from the first image's time to the last's (UTC); loopValidTime "0" (no image) hides it.
            string loopFile = Path.GetFullPath(Path.Combine(Config.ImageCutsRoot, folder, dataRef.ResolvedKey + ".vln"));
            Directory.CreateDirectory(Path.GetDirectoryName(loopFile));
            File.WriteAllLines(loopFile, list.ChildNodes.Cast<XmlElement>().Select(i => i.GetAttribute("path")));
            var times = images.Select(i => i.LastWriteTimeUtc.ToString("yyyyMMddHHmm")).ToList();
            XmlUtil.CreateElement(sequence, "VlnFile", loopFile);
            XmlUtil.CreateElement(sequence, "firstImageTime", times.FirstOrDefault() ?? "");
            XmlUtil.CreateElement(sequence, "lastImageTime", times.LastOrDefault() ?? "");
            XmlUtil.CreateElement(sequence, "loopValidTime", times.LastOrDefault() ?? "0");
            dataRef.Data = doc;
        }
    }
}
