/*
 * Exports a scene's data-bound containers to two XML documents, a references file and a layout
 * file, and also offers visible-data and full plugin dumps and a path-rename pass. Save clears the
 * per-export state, then runs an ordered series of depth-first walks over the container tree. The
 * Config visitors check plugins and record Ref elements in the refs dictionary keyed by container
 * path, and later visitors read those refs back to emit windows, audio, scrollers, maps, movies,
 * assets and controllers. Keys come from GenerateNodeKey, which reuses a key loaded from the
 * previous references file when the data type and brace form still match, and otherwise draws from
 * the nextRef counter. Validation problems are appended to a shared error builder; its text is
 * returned and also shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ISceneExport;

using System.Text;


namespace SharpSceneExport
{
    public class SharpSceneExport
    {
        /// <summary>
        /// Log file for the rename pass, placed in the user's temp folder. The field and the Log
        /// and ResetLog helpers are static, so every instance writes to the same file.
        /// </summary>
        private static readonly string LOG_NAME = Path.Combine(Path.GetTempPath(), "GALVAVIKRenamePaths.log");
        /// <summary>
        /// A Sequence group entry.
        /// </summary>
        private class Sequence
        {
            /// <summary>
            /// The sequence data type.
            /// </summary>
            public string dataType;
            /// <summary>
            /// The list of sequence numbers.
            /// </summary>
            public List<int> numbers = new List<int>();
        };
        /// <summary>
        /// All of the sequence group collection.
        /// </summary>
        private Dictionary<int, Sequence> sequences;
        /// <summary>
        /// All of the assets collection.
        /// </summary>
        private Dictionary<string, XmlElement> assets;
        /// <summary>
        /// Our scene reference.
        /// </summary>
        private ISceneExport.ISceneExporter sceneExporter;
        /// <summary>
        /// The next reference number.
        /// </summary>
        private uint nextRef;
        /// <summary>
        /// All of the current GALVAVIK refs, indexed by path.
        /// </summary>
        private Dictionary<string, XmlElement> refs;
        /// <summary>
        /// The refs from the last export, if there was one.
        /// </summary>
        private Dictionary<int, XmlNode> savedRefs;
        /// <summary>
        /// All of the scroller nodes.
        /// </summary>
        private List<ISceneExport.IContainer> scrollers;
        /// <summary>
        /// Error string builder.
        /// </summary>
        private StringBuilder errors;
        /// <summary>
        /// Path of the scene references file.
        /// </summary>
        private string scene_refs_path;
        /// <summary>
        /// Path of the scene layout file.
        /// </summary>
        private string scene_layout_path;
        /// <summary>
        /// Path of the scene preview image file.
        /// </summary>
        private string scene_preview_path;
        /// <summary>
        /// Path of the scene datagraph file.
        /// </summary>
        private string scene_datagraph_path;
        /// <summary>
        /// Path of the scene dump file.
        /// </summary>
        private string scene_dump_path;
        /// <summary>
        /// Path of the scene dump (full) file.
        /// </summary>
        private string scene_dump_full_path;
        /// <summary>
        /// Old path.
        /// </summary>
        private string oldPath;
        /// <summary>
        /// New path.
        /// </summary>
        private string newPath;

        /// <summary>
        /// Initializes a new SceneExport object.
        /// </summary>
        /// <param name="sceneExporter">A SceneExporter object.</param>
        public SharpSceneExport(ISceneExport.ISceneExporter sceneExporter)
        {
            // Only the exporter is stored. Scene is read through it on each access, so the paths
            // below reflect whichever scene the exporter holds at construction time.
            this.sceneExporter = sceneExporter;
            // The counter starts at zero and is replaced by the saved counter when a previous
            // references file parses. Keys issued by an earlier export are then not issued again.
            this.nextRef = 0;

            // These collections are created once here. Save empties every one of them except
            // savedRefs at its start, so savedRefs is the only state carried from one export to
            // the next.
            this.sequences = new Dictionary<int, Sequence>();
            this.assets = new Dictionary<string, XmlElement>();
            this.refs = new Dictionary<string, XmlElement>();
            this.savedRefs = new Dictionary<int, XmlNode>();
            this.scrollers = new List<ISceneExport.IContainer>();
            this.errors = new StringBuilder();

            // Output paths are the scene path plus fixed suffixes; for example a scene path X
            // gives X_SceneRefs.xml next to it. Save recomputes them from its own argument, so
            // these values are used to find the previous export and by Dump and DumpFull before
            // any Save.
            if (Scene != null && Scene.Valid)
            {
                string path = Scene.Path;
                scene_refs_path = path + "_SceneRefs.xml";
                scene_layout_path = path + "_SceneLayout.xml";
                scene_datagraph_path = path + "_SceneDataGraph.xml";
                scene_preview_path = path + "_ScenePreview.jpg";
                scene_dump_path = path + "_SceneDump.xml";
                scene_dump_full_path = path + "_SceneDump (Full).xml";

                // Grab the last export file if it exists.
                if (File.Exists(scene_refs_path))
                {
                    // Any failure while reading the old file, such as a malformed document or a
                    // counter that does not parse, is caught and logged. Construction still
                    // succeeds, keeping whatever was loaded before the failure.
                    try
                    {
                        XmlDocument xmlDocLast = new XmlDocument();
                        // The file is opened read-only with shared read access, so another reader
                        // holding it open does not stop the load.
                        using (FileStream stream = new FileStream(scene_refs_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            xmlDocLast.Load(stream);
                        }

                        // Without a nextRef attribute no saved refs are loaded and the counter
                        // stays at zero.
                        XmlNode nextRefNode = xmlDocLast.SelectSingleNode("SceneRefs/@nextRef");
                        if (nextRefNode != null)
                        {
                            // Load our next reference number.
                            this.nextRef = UInt32.Parse(nextRefNode.Value);

                            // Load the refs by containerId.
                            foreach(XmlNode refNode in xmlDocLast.DocumentElement.SelectNodes("Refs/Ref"))
                            {
                                // Names written by ObjectName have the form Type.ParentPath.Path.
                                // with a trailing dot. Splitting on dots therefore gives four
                                // parts, and the third is the container path: A.B.C. splits into
                                // A, B, C and an empty string. A name whose paths contain dots
                                // splits into more parts and is skipped.
                                string refName = refNode.Attributes["name"].Value;
                                string[] refName_split = refName.Split('.');
                                if (refName_split.Length == 4)
                                {
                                    // The container is found through the path recorded in the old
                                    // name, but the entry is stored under the current container's
                                    // Id. That Id is how GenerateNodeKey and ValidateSequences
                                    // find it later.
                                    ISceneExport.IContainer node = Scene.GetContainer(refName_split[2]);
                                    if (node != null)
                                    {
                                        savedRefs[node.Id] = refNode;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures go to the shared log rather than to the error builder, because
                        // Save empties the builder before each export.
                        SceneExporter.Log("\a");
                        SceneExporter.Log(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The ISceneExporter object.
        /// </summary>
        public ISceneExport.ISceneExporter SceneExporter
        {
            // Replacing the exporter changes the Scene seen by every later call. The output paths
            // and the savedRefs loaded in the constructor stay as they were.
            get
            {
                return this.sceneExporter;
            }
            set
            {
                this.sceneExporter = value;
            }
        }

        /// <summary>
        /// A convenience property that gets the IScene object.
        /// </summary>
        public ISceneExport.IScene Scene
        {
            get
            {
                // Not cached; each access asks the exporter again.
                return this.SceneExporter.Scene;
            }
        }

        /// <summary>
        /// Save the scene out to saved path.
        /// </summary>
        /// <param name="savedPath">The root saved scene path.</param>
        /// <param name="x">The x coordinate of the window.</param>
        /// <param name="y">The y coordinate of the window.</param>
        /// <param name="width">The width of the window.</param>
        /// <param name="height">The height of the window.</param>
        public string Save(string savedPath, float x, float y, float width, float height)
        {
            // Every per-export collection is emptied first, so refs, assets, scrollers and
            // sequence numbers from an earlier Save on this instance cannot leak into this one.
            // savedRefs is left as it is so that keys can be reused.
            sequences.Clear();
            assets.Clear();
            refs.Clear();
            scrollers.Clear();
            // Setting Length to zero empties the builder in place, so the error text covers only
            // this export.
            errors.Length = 0;

            // An invalid or missing scene returns null and writes no files, which callers can tell
            // apart from the string returned on success.
            if (Scene == null || !Scene.Valid)
            {
                return null;
            }

            string path = savedPath;
            // Paths are rebuilt from savedPath, which can differ from the scene path the
            // constructor used when it read the previous references file.
            scene_refs_path = path + "_SceneRefs.xml";
            scene_layout_path = path + "_SceneLayout.xml";
            scene_datagraph_path = path + "_SceneDataGraph.xml";
            scene_preview_path = path + "_ScenePreview.jpg";
            scene_dump_path = path + "_SceneDump.xml";
            scene_dump_full_path = path + "_SceneDump (Full).xml";

            // Only the references, layout and data graph files are registered with the scene. The
            // preview and dump paths are computed but not added.
            Scene.AddFile(scene_refs_path);
            Scene.AddFile(scene_layout_path);
            Scene.AddFile(scene_datagraph_path);

            XmlDocument xmlDocScene = new XmlDocument();
            XmlDocument xmlDocLayout = new XmlDocument();

            XmlElement xmlScene = xmlDocScene.CreateElement("SceneRefs");
            // Resolution reads the I2SceneExport scene plugin. The same value picks the base
            // screen size for map sizes in ConfigMapSearch.
            xmlScene.SetAttribute("resolution", this.Resolution.ToString());
            xmlDocScene.AppendChild(xmlScene);

            // Metadata is parsed before any tree walk, so its errors come first in the error text.
            ExportMetadata(xmlScene);

            XmlElement xmlLayout = xmlDocLayout.CreateElement("SceneLayout");
            xmlDocLayout.AppendChild(xmlLayout);

            // Refs collects every Ref element from the Config visitors. StaticAssets also receives
            // timeline sound clips later, in WriteTimeline.
            XmlElement xmlRefs = this.CreateChildElement(xmlScene, "Refs");
            XmlElement xmlStaticAssets = this.CreateChildElement(xmlScene, "StaticAssets");
            XmlElement xmlDynamicAssets = this.CreateChildElement(xmlScene, "DynamicAssets");

            XmlElement xmlWindows = this.CreateChildElement(xmlLayout, "Windows");
            XmlElement xmlDesignAutoLayouts = this.CreateChildElement(xmlLayout, "DesignAutoLayouts");
            XmlElement xmlScrollers = this.CreateChildElement(xmlLayout, "Scrollers");
            XmlElement xmlAudio = this.CreateChildElement(xmlLayout, "Audio");
            XmlElement xmlPlaylistScrollers = this.CreateChildElement(xmlLayout, "PlaylistScrollers");
            XmlElement xmlWarningPolygons = this.CreateChildElement(xmlLayout, "WarningPolygons");
            XmlElement xmlMaps = this.CreateChildElement(xmlLayout, "Maps");
            XmlElement xmlMovies = this.CreateChildElement(xmlLayout, "Movies");
            XmlElement xmlRoadLabelManagers = this.CreateChildElement(xmlLayout, "RoadLabelManagers");
            XmlElement xmlMinMaxControllers = this.CreateChildElement(xmlLayout, "MinMaxControllers");
            XmlElement xmlDataWriters = this.CreateChildElement(xmlLayout, "DataWriters");
            XmlElement xmlScenePreload = this.CreateChildElement(xmlLayout, "ScenePreload");
            XmlElement xmlPausePointControllers = this.CreateChildElement(xmlLayout, "PausePointControllers");

            xmlScene.SetAttribute("version", "2.10.6");
            xmlLayout.SetAttribute("version", "1.2.18");
            xmlLayout.SetAttribute("type", "galvavik");

            // Walk the root node.
            ISceneExport.IContainer node = this.Scene.Root;
            // The three-argument WalkTree passes lookNext as true, so the root's siblings are
            // walked too. With no valid root no walk runs, but the graph, timeline, scrollers,
            // bounds and export details below are still written.
            if (node != null && node.Valid)
            {
                // Carry out each search in the order required by the interface.
                this.WalkTree(new VisitFunction(this.ConfigDataPointSearch), xmlRefs, node);
                // Each Config pass that generates a key draws from nextRef in visit order. Moving
                // a pass therefore changes which ref numbers new containers receive, though reused
                // saved keys are unaffected.
                this.WalkTree(new VisitFunction(this.ConfigDataTextSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataImageSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataExternalImageSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataExternalPhotoSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigSystemSearch), xmlRefs, node);
                // ConfigMapSearch must stay before ConfigImageClipSearch, which takes its key from
                // the enclosing map's ref. That pass in turn must stay before ConfigStatsSearch,
                // which requires the image clip's ref.
                this.WalkTree(new VisitFunction(this.ConfigMapSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigImageClipSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigStatsSearch), xmlRefs, node);
                // ConfigScrollerSearch queues scroller containers in the scrollers list;
                // WriteScrollers writes their layout entries after all walks finish.
                this.WalkTree(new VisitFunction(this.ConfigScrollerSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigMovieSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigPlaylistScrollerSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataPointDesignSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataTextDesignSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataImageDesignSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataExternalImageDesignSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigDataExternalPhotoDesignSearch), xmlRefs, node);
                // ConfigDesignAutoLayoutSearch finds its map through the LocalMapView refs that
                // ConfigMapSearch wrote earlier in this sequence.
                this.WalkTree(new VisitFunction(this.ConfigDesignAutoLayoutSearch), xmlRefs, node);
                this.WalkTree(new VisitFunction(this.ConfigAudioSearch), xmlRefs, node);
                // Both asset passes test for a ref key to choose between static and dynamic
                // handling, so they need every Config pass done first.
                this.WalkTree(new VisitFunction(this.StaticAssetSearch), xmlStaticAssets, node);
                this.WalkTree(new VisitFunction(this.DynamicAssetSearch), xmlDynamicAssets, node);
                // From here on the visitors mostly read refs recorded above rather than create
                // them. Moved ahead of the Config passes, they would find no ref data and skip or
                // report containers.
                this.WalkTree(new VisitFunction(this.WindowSearch), xmlWindows, node);
                this.WalkTree(new VisitFunction(this.DesignAutoLayoutSearch), xmlDesignAutoLayouts, node);
                this.WalkTree(new VisitFunction(this.RoadLabelManagerSearch), xmlRoadLabelManagers, node);
                this.WalkTree(new VisitFunction(this.AudioSearch), xmlAudio, node);
                this.WalkTree(new VisitFunction(this.PlaylistScrollerSearch), xmlPlaylistScrollers, node);
                this.WalkTree(new VisitFunction(this.WarningPolygonsSearch), xmlWarningPolygons, node);
                this.WalkTree(new VisitFunction(this.MapSearch), xmlMaps, node);
                this.WalkTree(new VisitFunction(this.MovieSearch), xmlMovies, node);
                // ValidateSearch only appends errors, so it is given no XML parent.
                this.WalkTree(new VisitFunction(this.ValidateSearch), null, node, true);
                // ValidateSequences needs every ref and sequence number recorded, so it follows
                // all Config passes. It can replace keys, and ExportGraph and WriteScrollers,
                // which run later, see the replaced values.
                this.ValidateSequences();
                // MinMaxControllersSearch checks the sequences dictionary. ValidateSequences
                // removes no entries from it, so a group reported as missing number 1 still passes
                // that check.
                this.WalkTree(new VisitFunction(this.MinMaxControllersSearch), xmlMinMaxControllers, node);
                this.WalkTree(new VisitFunction(this.ConfigDataWriterSearch), xmlDataWriters, node);
                this.WalkTree(new VisitFunction(this.ScenePreloadSearch), xmlScenePreload, node);
                this.WalkTree(new VisitFunction(this.PausePointControllersSearch), xmlPausePointControllers, node);
                // SceneTransitionInfoSearch writes directly under the SceneLayout root rather than
                // into one of the section elements.
                this.WalkTree(new VisitFunction(this.SceneTransitionInfoSearch), xmlLayout, node);
            }

            // Export the graph separate so we can capture which fields are used.
            string miscValues = this.ExportGraph();

            // Write other things.
            this.WriteTimeline(xmlLayout, xmlStaticAssets);
            this.WriteScrollers(xmlScrollers);
            // The window rectangle is stored as one comma-separated attribute on the layout root,
            // for example 0,0,1920,1080, formatted with the current culture.
            this.WriteBounds(xmlLayout, x, y, width, height);

            // Clone refs that we couldn't find on this export
            foreach (string key in this.refs.Keys)
            {
                // Every current ref is copied into savedRefs under its container Id, replacing any
                // entry read from the previous file. A later Save on this same instance compares
                // against this export, and entries for containers that got no ref this time stay
                // as they were.
                ISceneExport.IContainer iContainer = Scene.GetContainer(key);
                this.savedRefs[iContainer.Id] = this.GetRef(iContainer).Clone();
            }

            // nextRef is written after every key has been issued, including fresh keys from
            // ValidateSequences, so the next constructor resumes past all of them.
            xmlScene.SetAttribute("nextRef", this.nextRef.ToString());
            // hasErrors is set before the Export element and the headers below are added, so it
            // reflects metadata and validation errors only.
            xmlScene.SetAttribute("hasErrors", (errors.Length > 0) ? "true" : "false");
            xmlLayout.SetAttribute("hasErrors", (errors.Length > 0) ? "true" : "false");

            // Add export details.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string user = GetUserName();
            string host = System.Environment.MachineName;
            // UTC time with a fixed pattern, shared by both documents so their Export elements
            // match.
            string time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            XmlElement xmlSceneExport = this.CreateChildElement(xmlScene, "Export");
            XmlElement xmlLayoutExport = this.CreateChildElement(xmlLayout, "Export");

            xmlSceneExport.SetAttribute("version", version);
            xmlLayoutExport.SetAttribute("version", version);

            xmlSceneExport.SetAttribute("user", user);
            xmlLayoutExport.SetAttribute("user", user);

            xmlSceneExport.SetAttribute("host", host);
            xmlLayoutExport.SetAttribute("host", host);

            xmlSceneExport.SetAttribute("timestamp", time);
            xmlLayoutExport.SetAttribute("timestamp", time);

            // Both documents are written only here, at the end. An exception thrown earlier in
            // Save leaves any previous files on disk untouched.
            xmlDocScene.Save(scene_refs_path);
            xmlDocLayout.Save(scene_layout_path);

            // show error dialog asynchronously
            if (errors.Length > 0)
            {
                // The text is captured before the header is inserted, so the dialog shows only the
                // tab-indented error lines.
                string errorText = errors.ToString();
                // The message box runs on its own thread, so Save returns without waiting for the
                // user. DefaultDesktopOnly shows it on the active desktop with no owner window.
                ThreadStart ts = new ThreadStart(() =>
                     System.Windows.Forms.MessageBox.Show(errorText, "I2SceneExport Errors",
                         System.Windows.Forms.MessageBoxButtons.OK,
                         System.Windows.Forms.MessageBoxIcon.Error,
                         System.Windows.Forms.MessageBoxDefaultButton.Button1,
                         System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly));
                Thread t = new Thread(ts);
                t.Start();

                // The returned text starts with Errors: followed directly by the tab-indented
                // lines, then a blank line before the misc section.
                errors.Insert(0, "Errors:");
                errors.Append("\n");
            }
            // With no errors the result begins with this header, so callers always receive the
            // misc section.
            errors.Append("Misc values in use:\n");
            errors.Append(miscValues);

            return errors.ToString();
        }

        /// <summary>
        /// Get the path name of the node.
        /// </summary>
        /// <param name="node">A container node.</param>
        /// <returns>The path name of the node.</returns>
        private string PathName(ISceneExport.IContainer node)
        {
            // Joins container names from the root down with slashes, for example Root/Group/Label.
            // This reads differently from node.Path, which AddError prints beside it.
            if (node.Parent != null)
                return PathName(node.Parent) + '/' + node.Name;
            return node.Name;
        }

        /// <summary>
        /// Add the error to error string builder. The string will be the node path name, full path, error string and type attribute.
        /// </summary>
        /// <param name="node">The node that has the error.</param>
        /// <param name="type">The type node that has a problem.</param>
        /// <param name="error">The string that describes the error.</param>
        private void AddError(ISceneExport.IContainer node, string type, string error)
        {
            // Example line: a tab, Root/Box and its Path in parentheses, is not a valid I2Text:
            // missing required DataObject plugin, a period added after the message, then a
            // newline.
            errors.Append(string.Format("\t{0} ({1}) is not a valid {2}: {3}.\n", this.PathName(node), node.Path, type, error));
        }

        /// <summary>
        /// Add the error to error string builder.
        /// </summary>
        /// <param name="error">The string that describes the error.</param>
        private void AddError(string error)
        {
            // Used for scene-level problems, such as metadata and sequence groups, that have no
            // single container to name.
            errors.Append(string.Format("\t{0}\n", error));
        }

        /// <summary>
        /// Dump scene contents to xml file.
        /// </summary>
        public void Dump()
        {
            // A missing or invalid scene returns quietly and writes no dump file.
            if (this.Scene == null || !this.Scene.Valid)
            {
                return;
            }

            XmlDocument xmlDocScene = new XmlDocument();
            XmlElement sceneNode = xmlDocScene.CreateElement("SceneDump");
            xmlDocScene.AppendChild(sceneNode);

            // Walk the root node.
            ISceneExport.IContainer node = this.Scene.Root;
            // The root's siblings are walked too. The Dump visitor attaches only visible
            // containers with bound text, image or geometry, so the file can hold nothing but its
            // root element.
            this.WalkTree(new VisitFunction(this.Dump), sceneNode, node);

            // scene_dump_path comes from the constructor or the last Save, whichever set it most
            // recently.
            xmlDocScene.Save(scene_dump_path);
        }

        /// <summary>
        /// Fix textures that are incorrect in the scene.
        /// </summary>
        public void FixTextures()
        {
            if (this.Scene == null || !this.Scene.Valid)
            {
                return;
            }
            // Walk the root node.
            ISceneExport.IContainer node = this.Scene.Root;
            this.WalkTree(new VisitFunction(this.FixTextureSearch), null, node);
        }

        /// <summary>
        /// Dump scene contents to xml file.
        /// </summary>
        public void DumpFull()
        {
            if (this.Scene == null || !this.Scene.Valid)
            {
                return;
            }

            XmlDocument xmlDocScene = new XmlDocument();
            XmlElement sceneNode = xmlDocScene.CreateElement("SceneDump");
            xmlDocScene.AppendChild(sceneNode);
            // Container entries go under a single Containers element. Scene-level data is appended
            // as a separate Scene element after the walk.
            XmlElement containersNode = this.CreateChildElement(sceneNode, "Containers");

            // Walk the root node.
            ISceneExport.IContainer node = this.Scene.Root;
            // PluginSearch is overloaded. With a container it records container fields and plugin
            // parameters; with the scene it records directors, events and scene plugins.
            this.WalkTree(new VisitFunction(this.PluginSearch), containersNode, node);
            PluginSearch(sceneNode, this.Scene);

            xmlDocScene.Save(scene_dump_full_path);
        }

        /// <summary>
        /// Visitor for SDPath. Rewrites one container's font, image, texture and data prefixes from
        /// oldPath to newPath and logs each attempt. Any exception is logged, and the walk moves on
        /// to the next container.
        /// </summary>
        private void RenamePath(XmlElement parentNode, ISceneExport.IContainer node)
        {
            try
            {
                // Set the Text Font if it has one.
                string nodeName = ("Node: " + node.Name).PadRight(26);
                if (node.HasPlugin("Text"))
                {
                    // The font folder prefix is turned into the FONT* form before the path
                    // replacement, and the result is set on the Text plugin's font value.
                    string nodeFont = node.FontPath.Replace("font/", "FONT*");
                    // A value that already contains newPath is left as is, so running the rename
                    // twice does not apply it again. For example, with oldPath a/ and newPath
                    // a/b/, a/x becomes a/b/x and stays a/b/x on a second run.
                    nodeFont = nodeFont.Contains(newPath) ? nodeFont : nodeFont.Replace(oldPath, newPath);
                    if (node.SetPluginValue("Text", "font", nodeFont))
                    {
                        Log(nodeName + "   Set Text SUCCESS for " + nodeFont);
                    }
                    else
                    {
                        Log(nodeName + "   Set Text FAILED for " + nodeFont);
                    }
                }

                // Set the Images if it has it.
                if (node.HasPlugin("Image") || node.HasPlugin("RFXSmoke"))
                {
                    // Set the DataImage prefix if it has it.
                    object DataImagePrefix = node.GetPluginValue("DataImage", "Prefix");
                    if (DataImagePrefix != null)
                    {
                        SetPrefix(node, "DataImage", nodeName, DataImagePrefix);
                    }

                    // Image and RFXSmoke containers are updated through a SendCmd string addressed
                    // by scene name and container Id, not through SetPluginValue.
                    string nodeImage = node.Texture.Image.Path;
                    string nodeImageReplace = nodeImage.Contains(newPath) ? nodeImage : nodeImage.Replace(oldPath, newPath);
                    nodeImageReplace = nodeImageReplace.Replace("image/", "IMAGE*");
                    string nodeImageMessage = "-1 " + Scene.Name + "*TREE*#" + node.Id + "*IMAGE SET " + nodeImageReplace;
                    if (node.SendCmd(nodeImageMessage))
                    {
                        Log(nodeName + "   Set Image SUCCESS for " + nodeImageMessage);
                    }
                    else
                    {
                        Log(nodeName + "   Set Image FAILED for " + nodeImageMessage);
                    }
                }

                // Set the Geom if it has it.
                if (node.GeomPlugin != "" && node.Texture != null && node.Texture.Image != null)
                {
                    string nodeImage = node.Texture.Image.Path;
                    string nodeImageReplace = nodeImage.Contains(newPath) ? nodeImage : nodeImage.Replace(oldPath, newPath);
                    nodeImageReplace = nodeImageReplace.Replace("image/", "IMAGE*");
                    // Same path rewrite as above, but the command targets TEXTURE*IMAGE instead of
                    // IMAGE.
                    string nodeGeomMessage = "-1 " + Scene.Name + "*TREE*#" + node.Id + "*TEXTURE*IMAGE SET " + nodeImageReplace;
                    if (node.SendCmd(nodeGeomMessage))
                    {
                        Log(nodeName + "   Set Texture SUCCESS for " + nodeGeomMessage);
                    }
                    else
                    {
                        Log(nodeName + "   Set Texture FAILED for " + nodeGeomMessage);
                    }
                }

                // Set the Data3DObject prefix if it has it.
                if (node.HasPlugin("Data3DObject"))
                {
                    object Data3DObjectPrefix = node.GetPluginValue("Data3DObject", "Prefix");
                    if (Data3DObjectPrefix != null)
                    {
                        SetPrefix(node, "Data3DObject", nodeName, Data3DObjectPrefix);
                    }
                }
            }
            catch (Exception e)
            {
                Log("Error: " + e);
            }
        }

        /// <summary>
        /// Applies the same guard against text that already contains newPath, then logs the result
        /// of SetPluginValue; a false result is logged, not raised.
        /// </summary>
        private void SetPrefix(ISceneExport.IContainer node, string pluginName, string nodeName, object prefix)
        {
            string dataObjectPrefix = prefix.ToString();
            dataObjectPrefix = dataObjectPrefix.Contains(newPath) ? dataObjectPrefix : dataObjectPrefix.Replace(oldPath, newPath);
            if (node.SetPluginValue(pluginName, "Prefix", dataObjectPrefix))
            {
                Log(nodeName + "   Set " + pluginName + " SUCCESS for " + dataObjectPrefix);
            }
            else
            {
                Log(nodeName + "   Set " + pluginName + " FAILED for " + dataObjectPrefix);
            }
        }

        /// <summary>
        /// Public entry for the rename. Stores both paths in the fields that RenamePath and
        /// SetPrefix read, clears the log, then walks from the scene root including its siblings.
        /// </summary>
        public string SDPath(string arg_oldPath, string arg_newPath)
        {
            oldPath = arg_oldPath;
            newPath = arg_newPath;
            // ResetLog truncates the shared temp log, so only the latest rename run is kept there.
            ResetLog();
            Log("---- STARTING TO RENAME PATHS FOR SCENE " + Scene.Name + " FROM " + arg_oldPath + " TO " + arg_newPath + " ----");
            this.WalkTree(new VisitFunction(this.RenamePath), null, Scene.Root);
            // The rename walk writes only to the log. What is returned is whatever the error
            // builder holds from an earlier Save on this instance, or an empty string.
            return errors.ToString();
        }

        /// <summary>
        /// True only when the container and every ancestor up to the root are visible.
        /// </summary>
        private bool NodeVisible(ISceneExport.IContainer node)
        {
            if (node.Parent != null)
                return node.Visible && NodeVisible(node.Parent);
            return node.Visible;
        }

        /// <summary>
        /// Returns the nearest container that has the plugin, starting with node itself and walking
        /// up, or null when none has it.
        /// </summary>
        private ISceneExport.IContainer NodeOrParentHasPlugin(ISceneExport.IContainer node, string pluginName)
        {
            if (node.HasPlugin(pluginName))
                return node;
            if (node.Parent != null)
                return NodeOrParentHasPlugin(node.Parent, pluginName);
            return null;
        }

        /// <summary>
        /// Builds a Container element for every node but attaches it only when the node has at
        /// least one data-bound value and is visible through all its ancestors. Otherwise the
        /// element stays detached and is dropped.
        /// </summary>
        private void Dump(XmlElement parentNode, ISceneExport.IContainer node)
        {
            XmlElement xmlNode = parentNode.OwnerDocument.CreateElement("Container");
            xmlNode.SetAttribute("name", node.Name);
            xmlNode.SetAttribute("path", node.Path);

            bool hasInfo = false;
            // Text counts only when both Text and DataText are present; the displayed string comes
            // from the Text plugin's text value.
            if (node.HasPlugin("Text") && node.HasPlugin("DataText"))
            {
                XmlElement textNode = this.CreateChildElement(xmlNode, "Text");
                textNode.InnerText = (string)node.GetPluginValue("Text", "text");
                hasInfo = true;
            }
            if (!string.IsNullOrEmpty(node.ImagePath) && node.HasPlugin("DataImage"))
            {
                XmlElement textNode = this.CreateChildElement(xmlNode, "Image");
                textNode.InnerText = node.ImagePath;
                hasInfo = true;
            }
            if (!string.IsNullOrEmpty(node.GeomPath) && node.HasPlugin("Data3DObject"))
            {
                XmlElement textNode = this.CreateChildElement(xmlNode, "3DObject");
                textNode.InnerText = node.GeomPath;
                hasInfo = true;
            }

            // Entries are added flat under the dump root, not nested, so each one carries its own
            // path.
            if (hasInfo && NodeVisible(node))
                parentNode.AppendChild(xmlNode);
        }

        /// <summary>
        /// Creates a child element that we can add attributes too.
        /// </summary>
        /// <param name="parentNode">The node to add the child node to.</param>
        /// <param name="name">The name of the child element.</param>
        /// <returns></returns>
        private XmlElement CreateChildElement(XmlElement parentNode, string name)
        {
            // The element is created by the parent's owning document and appended at once. Callers
            // set attributes afterwards, and the order of calls fixes the order of elements in the
            // output.
            XmlElement newNode = parentNode.OwnerDocument.CreateElement(name);
            parentNode.AppendChild(newNode);
            return newNode;
        }

        /// <summary>
        /// Check for valid sequences.
        /// </summary>
        private void ValidateSequences()
        {
            // ConfigDataObject stores sequence numbers zero-based, so a group without 0 has no
            // member numbered 1. Such a group has its members' sequence attributes removed, but it
            // stays in the dictionary.
            foreach (KeyValuePair<int, Sequence> sequenceEntry in this.sequences)
            {
                if (!sequenceEntry.Value.numbers.Contains(0))
                {
                    AddError(string.Format("Sequence Group '{0}' is not valid because it is missing a Sequence Number of 1.", sequenceEntry.Key));
                    this.RemoveSequences(sequenceEntry.Key);
                }
            }

            // Groups marked in this table get all their current refs re-keyed at the end, so keys
            // from an earlier export are not reused once membership or order has changed.
            Dictionary<int, bool> invalidSequences = new Dictionary<int, bool>();

            // First comparison, starting from the current refs. A sequenced ref whose saved twin
            // has a different sequence string, or had none, marks its group and the saved group.
            foreach (string key in this.refs.Keys)
            {
                // Get the corresponding ISceneExport.IContainer
                ISceneExport.IContainer node = this.Scene.GetContainer(key);

                // GetSequence returns the whole group.number string, such as 2.0 for group 2
                // number 1. GetSequenceGroup returns 2, or 0 when there is no sequence.
                string refSequence = this.GetSequence(node);
                int refGroup = this.GetSequenceGroup(node);

                // Get any sequence references.
                if (refGroup > 0)
                {
                    if (this.savedRefs.ContainsKey(node.Id))
                    {
                        XmlNode savedRef = this.savedRefs[node.Id];
                        int savedRefGroup = this.GetSequenceGroup(savedRef);
                        if (savedRefGroup > 0)
                        {
                            string savedRefSequence = this.GetSequence(savedRef);
                            if (refSequence != savedRefSequence)
                            {
                                // Example: a ref saved with sequence 2.0 now reads 2.1. Group 2 is
                                // marked from both sides, and the last loop gives every current
                                // member of group 2 a new key.
                                invalidSequences[refGroup] = true;
                                invalidSequences[savedRefGroup] = true;
                            }
                        }
                        else
                        {
                            invalidSequences[refGroup] = true;
                        }
                    }
                }
                else if (this.savedRefs.ContainsKey(node.Id))
                {
                    XmlNode savedRef = this.savedRefs[node.Id];
                    int savedRefGroup = this.GetSequenceGroup(savedRef);
                    if (savedRefGroup > 0)
                    {
                        invalidSequences[savedRefGroup] = true;
                        string savedKey = this.GetRefKey(savedRef);
                        // GenerateNodeKey with a null node never reuses a saved key, so this
                        // always draws a new value from nextRef.
                        this.refs[key].SetAttribute("key", this.GenerateNodeKey(null, null, this.IsKeyIndirect(savedKey)));
                    }
                }
            }

            // Second comparison, starting from the saved refs. Each previously sequenced ref is
            // looked up again by its key among the current refs; if no current ref holds that key,
            // the old group is marked.
            foreach (XmlNode savedRef in this.savedRefs.Values)
            {
                string savedRefSequence = this.GetSequence(savedRef);
                int savedRefGroup = this.GetSequenceGroup(savedRef);

                if (savedRefGroup > 0)
                {
                    string savedKey = this.GetRefKey(savedRef);

                    // GetRefContainer searches current refs by key, so this finds the container
                    // only if it kept the same key in this export.
                    ISceneExport.IContainer node = this.GetRefContainer(savedKey);
                    if (node == null)
                    {
                        invalidSequences[savedRefGroup] = true;
                        continue;
                    }
                    string refSequence = this.GetSequence(node);
                    int refGroup = this.GetSequenceGroup(node);

                    if (refGroup > 0)
                    {
                        if (refSequence != savedRefSequence)
                        {
                            invalidSequences[refGroup] = true;
                            invalidSequences[savedRefGroup] = true;
                        }
                    }
                }
            }

            // Final pass: every current ref whose group was marked gets a new key, keeping its
            // braced or bare form. Group 0 is never marked, so refs without a sequence keep their
            // keys here.
            foreach (string key in this.refs.Keys)
            {
                ISceneExport.IContainer node = this.Scene.GetContainer(key);
                int refGroup = this.GetSequenceGroup(node);
                if (invalidSequences.ContainsKey(refGroup))
                {
                    string refKey = this.GetRefKey(node);
                    this.refs[key].SetAttribute("key", this.GenerateNodeKey(null, null, this.IsKeyIndirect(refKey)));
                }
            }
        }

        /// <summary>
        /// Removes the sequence attribute from every current ref in the given group. The trailing
        /// dot makes group 3 match 3.0 but not 31.0.
        /// </summary>
        private void RemoveSequences(int sequenceId)
        {
            string sequenceAttribute = sequenceId + ".";

            foreach (XmlElement refElement in this.refs.Values)
            {
                XmlAttribute sequenceAttrib = refElement.Attributes["sequence"];
                if (sequenceAttrib != null && sequenceAttrib.Value.StartsWith(sequenceAttribute))
                {
                    refElement.RemoveAttribute("sequence");
                }
            }
        }

        /// <summary>
        /// Values are formatted with the current culture, as String.Format does by default.
        /// </summary>
        private void WriteBounds(XmlElement parentNode, float x, float y, float width, float height)
        {
            parentNode.SetAttribute("screenBoundingBox", string.Format("{0},{1},{2},{3}", x, y, width, height));
        }

        /// <summary>
        /// Writes one Timeline element per stage director with its events, the paths of containers
        /// that director animates, and its sound tracks. Each clip file is also listed as a static
        /// asset with no UsedBy entry.
        /// </summary>
        private void WriteTimeline(XmlElement parentNode, XmlElement parentStaticAssetNode)
        {
            ISceneExport.IContainer node = this.Scene.Root;

            foreach (ISceneExport.IDirector director in this.Scene.Stage.Directors)
            {
                // The delegate is created inside the loop, so it captures this iteration's
                // director and directorNode.
                VisitFunction childVisitFunction = null;

                XmlElement directorNode = this.CreateChildElement(parentNode, "Timeline");
                directorNode.SetAttribute("name", director.Name);
                directorNode.SetAttribute("start", director.Start.ToString());
                directorNode.SetAttribute("duration", director.Duration.ToString());

                foreach (ISceneExport.IDirectorEvent directorEvent in director.Events)
                {
                    XmlElement eventNode = this.CreateChildElement(directorNode, "Event");
                    eventNode.SetAttribute("type", directorEvent.Type.ToString());
                    eventNode.SetAttribute("time", directorEvent.Frame.ToString());
                    eventNode.SetAttribute("duration", directorEvent.Duration.ToString());
                    eventNode.SetAttribute("name", directorEvent.Name.ToString());
                    eventNode.SetAttribute("direction", directorEvent.Direction.ToString());
                }

                if (node != null && node.Valid)
                {
                    if (childVisitFunction == null)
                    {
                        childVisitFunction = delegate(XmlElement theDirectorNode, ISceneExport.IContainer currentNode)
                        {
                            // Containers are matched to the timeline by director name, so two
                            // directors sharing a name would both list the same container.
                            ISceneExport.IDirector currentDirector = currentNode.Director;
                            if (currentDirector != null && currentDirector.Name == director.Name)
                            {
                                XmlElement animationNode = this.CreateChildElement(directorNode, "Animation");
                                animationNode.SetAttribute("path", currentNode.Path);
                            }
                        };
                    }

                    // The walk starts at the root with siblings. The delegate writes into
                    // directorNode directly, so Animation elements follow the Event elements and
                    // come before the tracks.
                    this.WalkTree(childVisitFunction, directorNode, node);
                }

                foreach (ISceneExport.IDirectorSoundTrack directorTrack in director.Tracks)
                {
                    XmlElement trackNode = this.CreateChildElement(directorNode, "Track");
                    trackNode.SetAttribute("channel", directorTrack.Channel.ToString());

                    XmlElement clipsNode = this.CreateChildElement(trackNode, "Clips");
                    foreach (ISceneExport.IDirectorSoundClip directorClip in directorTrack.Clips)
                    {
                        XmlElement clipNode = this.CreateChildElement(clipsNode, "Clip");
                        clipNode.SetAttribute("time", directorClip.Frame.ToString());
                        clipNode.SetAttribute("duration", directorClip.Duration.ToString()); 
                        clipNode.SetAttribute("clipStart", directorClip.ClipStartOffset.ToString());
                        clipNode.SetAttribute("clipEnd", directorClip.ClipEndOffset.ToString());
                        clipNode.InnerText = directorClip.FileName;

                        if (!string.IsNullOrEmpty(directorClip.FileName))
                        {
                            // No container is passed, so the asset gets no UsedBy child.
                            // AddStaticAsset turns backslashes into slashes and merges repeated
                            // clip paths into one entry.
                            this.AddStaticAsset(parentStaticAssetNode, directorClip.FileName, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records each I2Window container by name and path. The texture type is added only when
        /// the container renders a dynamic texture scene.
        /// </summary>
        private void WindowSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Window"))
            {
                XmlElement windowNode = this.CreateChildElement(parentNode, "Window");
                windowNode.SetAttribute("id", node.Name);
                windowNode.SetAttribute("path", node.Path);

                if (!String.IsNullOrEmpty(node.DynamicTextureScenePath))
                {
                    windowNode.SetAttribute("type", "texture");
                }
            }
        }

        /// <summary>
        /// Creates a LocalMapLayout ref for an auto-layout container inside a map. It needs both
        /// the scene's LabelManager plugin and a map ancestor; otherwise an error is recorded and
        /// no ref is written.
        /// </summary>
        private void ConfigDesignAutoLayoutSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2DesignAutoLayout"))
            {
                if (this.Scene.HasPlugin("LabelManager"))
                {
                    // Find the I2Map parent
                    string mapRef = null;
                    // The search starts at the parent and climbs to the root, stopping at the
                    // first ancestor whose ref data type is LocalMapView in any letter case. That
                    // ancestor's ref name becomes the linkedMap attribute.
                    ISceneExport.IContainer mapNode = node.Parent;
                    for (; mapNode != null; mapNode = mapNode.Parent)
                    {
                        string dataType = this.GetRefDataType(mapNode);
                        if (!string.IsNullOrEmpty(dataType) && dataType.ToLower() == "localmapview")
                        {
                            mapRef = this.GetRefName(mapNode);
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(mapRef))
                    {
                        AddError(node, "I2DesignAutoLayout", "must be under an I2Map");
                        return;
                    }

                    int layoutFrame = (int)node.GetPluginValue("I2DesignAutoLayout", "LayoutFrame");

                    string key = "LocalMapLayout";

                    // The key is generated in braced form, or reused from the previous export when
                    // this container's saved ref had the same type and form.
                    string generatedKey = this.GenerateNodeKey(node, key);
                    string name = this.ObjectName(node, "DesignAutoLayout", generatedKey);
                    string geoRefType = this.GeoRefType(node);

                    // The ref is marked configurable and given the fixed description Map
                    // Properties.
                    XmlElement refElement = this.AddRef(parentNode, node, name, generatedKey, "Map Properties", key, false, geoRefType, null, true);
                    if (refElement != null)
                    {
                        refElement.SetAttribute("linkedMap", mapRef);
                    }
                }
                else
                {
                    this.AddError(node, "I2DesignAutoLayout", "missing Scene LabelManager plugin");
                }
            }
        }

        /// <summary>
        /// Layout pass for the refs created above. Only containers whose recorded data type is
        /// LocalMapLayout get an entry, so containers rejected in the Config pass are skipped
        /// without a second error.
        /// </summary>
        private void DesignAutoLayoutSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2DesignAutoLayout"))
            {
                string refDataType = this.GetRefDataType(node);
                if (!string.IsNullOrEmpty(refDataType) && refDataType.ToLower() == "localmaplayout")
                {
                    int layoutFrame = (int)node.GetPluginValue("I2DesignAutoLayout", "LayoutFrame");

                    XmlElement dnAutoLayoutNode = this.CreateChildElement(parentNode, "DesignAutoLayout");
                    dnAutoLayoutNode.SetAttribute("path", node.Path);
                    dnAutoLayoutNode.SetAttribute("layoutFrame", layoutFrame.ToString());
                }
            }
        }

        /// <summary>
        /// Lists road label managers only when the scene carries the LabelManager plugin; otherwise
        /// it records an error.
        /// </summary>
        private void RoadLabelManagerSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2RoadLabelManager"))
            {
                if (this.Scene.HasPlugin("LabelManager"))
                {
                    XmlElement roadLabelManager = this.CreateChildElement(parentNode, "RoadLabelManager");
                    roadLabelManager.SetAttribute("path", node.Path);
                }
                else
                {
                    this.AddError(node, "I2RoadLabelManager", "missing Scene LabelManager plugin");
                }
            }
        }

        /// <summary>
        /// Creates a ref for I2Audio containers that own their audio: mode 1 becomes single-clip,
        /// and any mode other than 0, 1 and 3 becomes multiple-clip. Modes 0 and 3 use another
        /// container's ref and are handled in AudioSearch.
        /// </summary>
        private void ConfigAudioSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Audio"))
            {
                int audioMode = (int)node.GetPluginValue("I2Audio", "Mode");

                if (audioMode == 0 || audioMode == 3)
                {
                    return;
                }

                string key = "";
                string type = "";

                if (audioMode == 1)
                {
                    key = "LocalSingleClipAudio";
                    type = "SingleClipAudio";
                }
                else
                {
                    key = "LocalMultipleClipAudio";
                    type = "MultipleClipAudio";
                }

                string generatedKey = this.GenerateNodeKey(node, key);
                string name = this.ObjectName(node, type, generatedKey);
                string geoRefType = this.GeoRefType(node);

                string desc = (string)node.GetPluginValue("I2Audio", "Description");
                if (string.IsNullOrEmpty(desc))
                {
                    desc = node.Name;
                }

                // Audio refs are marked no-lookup and configurable, and catalogRoot audio is added
                // to the element.
                XmlElement refElement = this.AddRef(parentNode, node, name, generatedKey, desc, key, true, geoRefType, null, true);
                if (refElement != null)
                {
                    refElement.SetAttribute("catalogRoot", "audio");
                }
            }
        }

        private int GetDirectorIndex(string name)
        {
            int index = 0;
            foreach (ISceneExport.IDirector d in Scene.Stage.Directors)
            {
                if (d.Name == name) return index;
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Returns the event at a position in a director's list, or null when the director or
        /// position is past the end. AudioSearch uses the null result to detect that an end point
        /// is the last event.
        /// </summary>
        private ISceneExport.IDirectorEvent GetDirectorEvent(int director, int eventIndex)
        {
            if (Scene.Stage.Directors.Count <= director) return null;
            IList<ISceneExport.IDirectorEvent> events = Scene.Stage.Directors[director].Events;
            if (events == null) return null;
            if (events.Count <= eventIndex) return null;
            return Scene.Stage.Directors[director].Events[eventIndex];
        }

        /// <summary>
        /// Returns the first event with the given name, or null.
        /// </summary>
        private ISceneExport.IDirectorEvent GetDirectorEvent(int director, string eventName)
        {
            if (Scene.Stage.Directors.Count <= director) return null;
            IList<ISceneExport.IDirectorEvent> events = Scene.Stage.Directors[director].Events;
            if (events == null) return null;
            foreach (ISceneExport.IDirectorEvent e in events)
            {
                if (e.Name == eventName) return e;
            }

            return null;
        }

        /// <summary>
        /// Like the name lookup, but returns the position, or -1, so the caller can look at the
        /// event that follows.
        /// </summary>
        private int GetDirectorEventIndex(int director, string eventName)
        {
            if (Scene.Stage.Directors.Count <= director) return -1;
            IList<ISceneExport.IDirectorEvent> events = Scene.Stage.Directors[director].Events;
            if (events == null) return -1;

            for (int i = 0; i < events.Count; ++i)
            {
                if (events[i].Name == eventName) return i;
            }

            return -1;
        }

        /// <summary>
        /// Layout pass for I2Audio. Resolves which ref supplies the audio and checks that its data
        /// type ends with audio. It then turns the first director's pause points into a start and
        /// end frame range and writes an Audio element.
        /// </summary>
        private void AudioSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Audio"))
            {
                int audioMode = (int)node.GetPluginValue("I2Audio", "Mode");

                ISceneExport.IContainer refNode = null;
                string refName = null;

                // Mode 0 plays audio bound to a separate I2DataPoint container, whose ref name was
                // recorded by ConfigDataPointSearch.
                if (audioMode == 0)
                {
                    refNode = (ISceneExport.IContainer)node.GetPluginValue("I2Audio", "DataPointContainer");

                    if (refNode == null)
                    {
                        AddError(node, "I2Audio", "missing Data Point Container value");
                        return;
                    }

                    if (!refNode.HasPlugin("I2DataPoint"))
                    {
                        AddError(node, "I2Audio", "Data Point Container is not an I2DataPoint");
                        return;
                    }

                    refName = this.GetRefName(refNode);

                    if (string.IsNullOrEmpty(refName))
                    {
                        AddError(node, "I2Audio", "Data Point Container value is not a data reference");
                        return;
                    }
                }
                else if (audioMode == 3)
                {
                    refNode = (ISceneExport.IContainer)node.GetPluginValue("I2Audio", "DataPointContainer");

                    if (refNode == null)
                    {
                        AddError(node, "I2Audio", "missing Data Point Container value");
                        return;
                    }

                    // Mode 3 needs a container that carries a DataObject.
                    if (!refNode.HasPlugin("DataObject"))
                    {
                        AddError(node, "I2Audio", "Data Container must contain DataObject for Text To Speech");
                        return;
                    }

                    refName = this.GetRefName(refNode);

                    if (string.IsNullOrEmpty(refName))
                    {
                        AddError(node, "I2Audio", "Data Point Container value is not a data reference");
                        return;
                    }

                    // For a template ref the item key is appended to the name, and an empty key
                    // becomes 0. For example, a ref named N with key {ref_5} gives N.{ref_5}, and
                    // with an empty key gives N.0.
                    bool isTemplate = this.GetRefTemplate(refNode);

                    // Template nodes require us to specify an item index.
                    if (isTemplate)
                    {
                        string refKey = this.GetRefKey(refNode);

                        if (refKey.Length == 0)
                        {
                            refKey = "0";
                        }

                        refName = refName + "." + refKey;
                    }
                }
                else
                {
                    // Other modes use the container's own ref, created by ConfigAudioSearch.
                    refNode = node;
                    refName = this.GetRefName(node);

                    if (string.IsNullOrEmpty(refName))
                    {
                        AddError(node, "I2Audio", "I2Audio is not a data reference");
                        return;
                    }
                }

                string refDataType = this.GetRefDataType(refNode);

                // The check ignores letter case and uses the data type of whichever container
                // supplied the ref.
                if (string.IsNullOrEmpty(refDataType) || !refDataType.ToLower().EndsWith("audio"))
                {
                    AddError(node, "I2Audio", "I2Audio reference is not an Audio data reference");
                    return;
                }

                // startMode 1 anchors the start at a named pause point. Any other value starts at
                // frame 0 and uses introEndMode to choose the end.
                int startMode = (int)node.GetPluginValue("I2Audio", "WhenToStart");
                int introEndMode = (int)node.GetPluginValue("I2Audio", "WhenToEndIntro");
                int pauseEndMode = (int)node.GetPluginValue("I2Audio", "WhenToEndPause");
                bool includeTransitionAfter = (bool)node.GetPluginValue("I2Audio", "IncludeTransitionAfter");

                int groupStartFrame = 0;
                int groupEndFrame = 0;

                if (startMode == 1)
                {
                    // During Pause Point
                    string pausePointName = (string)node.GetPluginValue("I2Audio", "PausePointName");
                    if (string.IsNullOrEmpty(pausePointName))
                    {
                        AddError(node, "I2Audio", "Start Point Name is empty");
                        return;
                    }

                    // Only the first director is searched for pause points.
                    ISceneExport.IDirectorEvent pausePointEvent = this.GetDirectorEvent(0, pausePointName); // Default Director is always 0
                    if (pausePointEvent == null)
                    {
                        AddError(node, "I2Audio", string.Format("Start Point Name: {0} was not found in Default director", pausePointName));
                        return;
                    }

                    groupStartFrame = (int)pausePointEvent.Frame;

                    // pauseEndMode 0 ends at the start frame, so the range is a single frame
                    // before the delay and lead-out adjustments.
                    if (pauseEndMode == 0)
                    {
                        // At Start

                        groupEndFrame = groupStartFrame;
                    }
                    else
                    {
                        // At Point

                        string endPointName = (string)node.GetPluginValue("I2Audio", "EndPointName");
                        if (string.IsNullOrEmpty(endPointName))
                        {
                            AddError(node, "I2Audio", "End Point Name is empty");
                            return;
                        }

                        int endPointEventIndex = this.GetDirectorEventIndex(0, endPointName); // Default Director is always 0
                        if (endPointEventIndex < 0)
                        {
                            AddError(node, "I2Audio", string.Format("End Point Name: {0} was not found in Default director", endPointName));
                            return;
                        }

                        // Example: if the end point is at index 3 and the event at index 4 is on
                        // frame 250, the end is 249. If index 3 is the last event, the end is the
                        // first director's duration minus one.
                        if (includeTransitionAfter)
                        {
                            ISceneExport.IDirectorEvent endPointEvent = this.GetDirectorEvent(0, endPointEventIndex + 1); // Default Director is always 0

                            if (endPointEvent == null)
                            {
                                groupEndFrame = (int)Scene.Stage.Directors[0].Duration - 1; // If no other events than scene goes until end.
                            }
                            else
                            {
                                groupEndFrame = (int)endPointEvent.Frame - 1; // -1 because end point is start point of next event and we need the last frame of this event.
                            }
                        }
                        else
                        {
                            // Without the transition the end is the end point's own frame; its
                            // index was already confirmed valid above.
                            ISceneExport.IDirectorEvent endPointEvent = this.GetDirectorEvent(0, endPointEventIndex); // Default Director is always 0
                            groupEndFrame = (int)endPointEvent.Frame;
                        }
                    }
                }
                else
                {
                    // In this branch the start stays at frame 0.
                    if (introEndMode == 0)
                    {
                        // At Point

                        string endPointName = (string)node.GetPluginValue("I2Audio", "EndPointName");
                        if (string.IsNullOrEmpty(endPointName))
                        {
                            AddError(node, "I2Audio", "End Point Name is empty");
                            return;
                        }

                        ISceneExport.IDirectorEvent endPointEvent = this.GetDirectorEvent(0, endPointName); // Default Director is always 0
                        if (endPointEvent == null)
                        {
                            AddError(node, "I2Audio", string.Format("End Point Name: {0} was not found in Default director", endPointName));
                            return;
                        }

                        // Here the transition flag keeps the end point's own frame; without it the
                        // range stops one frame earlier.
                        if (includeTransitionAfter)
                        {
                            groupEndFrame = (int)endPointEvent.Frame;
                        }
                        else
                        {
                            groupEndFrame = (int)endPointEvent.Frame - 1; // -1 because end point is start point of next event and we need the last frame of this event.
                        }
                    }
                    else
                    {
                        // At End
                        groupEndFrame = (int)Scene.Stage.Directors[0].Duration - 1;

                        // A zero-length director gives -1 here, which is raised to 0.
                        if (groupEndFrame == -1)
                        {
                            // probably empty scene.
                            groupEndFrame = 0;
                        }
                    }
                }

                int audioTrack = (int)node.GetPluginValue("I2Audio", "AudioTrack");

                int initialDelayFrames = (int)node.GetPluginValue("I2Audio", "InitialDelayFrames");

                int extraLeadOutFrames = (int)node.GetPluginValue("I2Audio", "ExtraLeadOutFrames");

                float audioLevel = (float)node.GetPluginValue("I2Audio", "AudioLevel");
                float audioBalance = (float)node.GetPluginValue("I2Audio", "AudioBalance");
                float audioMix = (float)node.GetPluginValue("I2Audio", "InputAudioMix");

                bool allowClipTruncate = (bool)node.GetPluginValue("I2Audio", "AllowClipTruncate");

                // Apply adjustments for intial delay and later leadout
                groupStartFrame += initialDelayFrames;
                // Example: a pause point at frame 100 with 10 delay frames starts at 110, and an
                // end of 249 with 5 lead-out frames ends at 244.
                groupEndFrame -= extraLeadOutFrames;

                XmlElement audioNode = this.CreateChildElement(parentNode, "Audio");
                audioNode.SetAttribute("path", node.Path);
                // For mode 3 with a template ref, refName carries the item suffix added above.
                audioNode.SetAttribute("refName", refName);
                audioNode.SetAttribute("startFrame", groupStartFrame.ToString());
                audioNode.SetAttribute("endFrame", groupEndFrame.ToString());
                audioNode.SetAttribute("track", audioTrack.ToString());
                audioNode.SetAttribute("level", audioLevel.ToString());
                audioNode.SetAttribute("mix", audioMix.ToString());
                audioNode.SetAttribute("balance", audioBalance.ToString());
                audioNode.SetAttribute("truncate", allowClipTruncate.ToString());
                audioNode.SetAttribute("mode", audioMode.ToString());
            }
        }

        /// <summary>
        /// Shorthand that uses DataObject as the name's type prefix and lets the key be generated.
        /// </summary>
        private XmlElement ConfigDataObject(XmlElement parentNode, ISceneExport.IContainer node, string pluginType, string type, bool noLookupRequired, bool canHaveAudio, bool canHaveSequence)
        {
            return ConfigDataObject(parentNode, node, pluginType, type, noLookupRequired, canHaveAudio, canHaveSequence, "DataObject", null);
        }

        /// <summary>
        /// Shorthand with a caller-chosen name prefix and a generated key.
        /// </summary>
        private XmlElement ConfigDataObject(XmlElement parentNode, ISceneExport.IContainer node, string pluginType, string type, bool noLookupRequired, bool canHaveAudio, bool canHaveSequence, string renderControllerType)
        {
            return ConfigDataObject(parentNode, node, pluginType, type, noLookupRequired, canHaveAudio, canHaveSequence, renderControllerType, null);
        }

        /// <summary>
        /// Shared validation for data-bound containers. It requires DataObject and ControlDPObject,
        /// rejects weather points, gates audio types and sequence groups, then writes the Ref and
        /// returns it. On any failure it records an error and returns null; containers without
        /// pluginType return null with no error.
        /// </summary>
        private XmlElement ConfigDataObject(XmlElement parentNode, ISceneExport.IContainer node, string pluginType, string type, bool noLookupRequired, bool canHaveAudio, bool canHaveSequence, string renderControllerType, string key)
        {
            if (node.HasPlugin(pluginType))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, pluginType, "missing required DataObject plugin");
                    return null;
                }

                if (!node.HasPlugin("ControlDPObject"))
                {
                    AddError(node, pluginType, "missing required ControlDPObject plugin");
                    return null;
                }

                string type2 = (string)node.GetPluginValue("DataObject", "TypeStr");
                string desc = (string)node.GetPluginValue("ControlDPObject", "description");

                // Generate a key if one wasn't provided.
                bool generatedKey = false;
                // A caller-supplied key, such as system or an image clip key, is used as is and
                // the ref is not marked configurable. A generated key marks the ref configurable.
                if (string.IsNullOrEmpty(key))
                {
                    generatedKey = true;
                    key = this.GenerateNodeKey(node, type2);
                }

                // The name encodes the type prefix and the parent and container paths. The
                // constructor parses it on the next run to match saved refs to containers.
                string name = this.ObjectName(node, renderControllerType, key);
                string geoRefType = this.GeoRefType(node);

                // we don't want this
                if (node.HasPlugin("WPoint") || type2.ToLower() == "weatherpoint")
                {
                    this.AddError(node, pluginType, "should not be a weather point");
                    return null;
                }

                if (type2.ToLower().EndsWith("audio"))
                {
                    if (!canHaveAudio)
                    {
                        this.AddError(node, pluginType, "can not use an Audio dataType");
                        return null;
                    }

                    // An audio data type is accepted only if some I2Audio in mode 0 or 3 anywhere
                    // in the scene points at this container by path. The whole tree is walked once
                    // for each such container, and the last match found is kept.
                    ISceneExport.IContainer i2Audio = null;
                    ISceneExport.IContainer root = this.Scene.Root;
                    this.WalkTree(new VisitFunction(
                        delegate(XmlElement nullNode, ISceneExport.IContainer audioNode)
                        {
                            if (audioNode.HasPlugin("I2Audio"))
                            {
                                ISceneExport.IContainer audioContainer = (ISceneExport.IContainer)audioNode.GetPluginValue("I2Audio", "DataPointContainer");
                                int audioType = (int)audioNode.GetPluginValue("I2Audio", "Mode");

                                if (audioType == 0 || audioType == 3)
                                {
                                    if (audioContainer != null && audioContainer.Path == node.Path)
                                    {
                                        i2Audio = audioNode;
                                    }
                                }
                            }
                        })
                        , null, root);

                    if (i2Audio == null)
                    {
                        this.AddError(node, pluginType, "can not use an Audio dataType without using a corresponding I2Audio plugin");
                        return null;
                    }
                }

                string sequenceName = null;
                if (canHaveSequence)
                {
                    // Sequence numbers are entered from 1 and stored from 0. For example, group 2
                    // number 1 is stored as 0 and written as sequence 2.0.
                    bool useSequence = (bool)node.GetPluginValue(pluginType, "UseSequence");

                    if (useSequence)
                    {
                        int sequenceGroup = (int)node.GetPluginValue(pluginType, "SequenceGroup");
                        int sequenceNum = (int)node.GetPluginValue(pluginType, "SequenceNum") - 1;

                        Sequence sequence;
                        // The first member fixes the group's data type; later members with a
                        // different type are rejected.
                        if (this.sequences.ContainsKey(sequenceGroup))
                        {
                            sequence = this.sequences[sequenceGroup];
                            if (sequence.dataType != type2)
                            {
                                this.AddError(node, pluginType, "dataType doesn't match Sequence Group dataType");
                                return null;
                            }
                        }
                        else
                        {
                            sequence = new Sequence();
                            sequence.dataType = type2;
                            this.sequences[sequenceGroup] = sequence;
                        }

                        // A repeated number in the same group rejects the later container, which
                        // then gets no ref at all.
                        if (sequence.numbers.Contains(sequenceNum))
                        {
                            this.AddError(node, pluginType, "Sequence Number already in use in Sequence Group");
                            return null;
                        }

                        sequence.numbers.Add(sequenceNum);

                        sequenceName = string.Format("{0}.{1}", sequenceGroup, sequenceNum);
                    }
                }

                XmlElement refElement = this.AddRef(parentNode, node, name, key, desc, type2, noLookupRequired, geoRefType, sequenceName, generatedKey);

                return refElement;
            }
            return null;
        }

        /// <summary>
        /// Design counterpart of ConfigDataObject. It requires a DesignTargetContainer, always
        /// generates a braced key, and writes a template ref named after the target path and this
        /// container's name; there is no audio or sequence handling.
        /// </summary>
        private XmlElement ConfigDataObjectDesign(XmlElement parentNode, ISceneExport.IContainer node, string pluginType, bool noLookupRequired)
        {
            if (node.HasPlugin(pluginType))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, pluginType, "missing required DataObject plugin");
                    return null;
                }

                if (!node.HasPlugin("ControlDPObject"))
                {
                    AddError(node, pluginType, "missing required ControlDPObject plugin");
                    return null;
                }

                ISceneExport.IContainer targetNode = (ISceneExport.IContainer)node.GetPluginValue(pluginType, "DesignTargetContainer");

                if (targetNode == null)
                {
                    AddError(node, pluginType, "missing Design Target Container value");
                    return null;
                }

                string type2 = (string)node.GetPluginValue("DataObject", "TypeStr");

                string key = this.GenerateNodeKey(node, type2);
                string name = this.ObjectName(node, "DataObject", key);
                string templateName = this.TemplateName(targetNode, node);
                string geoRefType = this.GeoRefType(node);

                // we don't want this
                if (node.HasPlugin("WPoint") || type2.ToLower() == "weatherpoint")
                {
                    this.AddError(node, pluginType, "should not be a weather point");
                    return null;
                }

                // The description is fixed as Map Design, with the container name in parentheses.
                string desc = string.Format("Map Design ({0})", node.Name);

                // Design refs are always configurable. Passing a template name also makes AddRef
                // write maxItems -1.
                return this.AddRef(parentNode, node, name, key, desc, type2, noLookupRequired, geoRefType, null, true, templateName);
            }
            return null;
        }

        /// <summary>
        /// I2DataPoint allows audio data types and sequence groups, and its refs are not flagged
        /// no-lookup.
        /// </summary>
        private void ConfigDataPointSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            ConfigDataObject(parentNode, node, "I2DataPoint", "loc", false, true, true);
        }

        /// <summary>
        /// I2System uses the fixed key system, so every I2System container shares that key and none
        /// is marked configurable.
        /// </summary>
        private void ConfigSystemSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            ConfigDataObject(parentNode, node, "I2System", "system", false, false, false, "DataObject", "system");
        }

        private void ConfigDataTextSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Text"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2Text", "missing required DataObject plugin");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");
                string typeLower = type.ToLower();

                // The type list is compared in lower case. Only LocalTextLabel and LocalSystem
                // refs are flagged noLookupRequired; the other three accepted types are not.
                if (typeLower == "localtextlabel" || typeLower == "localsystem" || typeLower == "localevent"
                    || typeLower == "localbackgroundimage" || typeLower == "localaddealertag")
                {
                    // AllowNewLine is read before the ref exists and copied onto it as a lowercase
                    // true or false.
                    bool isAllowNewLine = (bool)node.GetPluginValue("I2Text", "AllowNewLine");

                    XmlElement textElement = this.ConfigDataObject(parentNode, node, "I2Text", "text", (typeLower != "localevent" && typeLower != "localbackgroundimage" && typeLower != "localaddealertag"), false, false);
                    if (textElement != null)
                    {
                        textElement.SetAttribute("allowNewLine", (isAllowNewLine ? "true" : "false"));
                    }
                }
                else
                {
                    AddError(node, "I2Text", "DataObject is not of type \"LocalTextLabel\", \"LocalSystem\", \"LocalEvent\", \"LocalBackgroundImage\", or \"LocalAdDealerTag\".");
                }
            }
        }

        /// <summary>
        /// Writes a DataWriter element when all four source and target names are set and the
        /// container's DataObject type equals the source type, ignoring case. No ref is created.
        /// </summary>
        private void ConfigDataWriterSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2DataWriter"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2DataWriter", "missing required DataObject plugin");
                    return;
                }

                string sourceDataType = (string)node.GetPluginValue("I2DataWriter", "SourceDataType");
                string sourceDataField = (string)node.GetPluginValue("I2DataWriter", "SourceDataField");
                string targetDataType = (string)node.GetPluginValue("I2DataWriter", "TargetDataType");
                string targetDataField = (string)node.GetPluginValue("I2DataWriter", "TargetDataField");

                if (string.IsNullOrEmpty(sourceDataType))
                {
                    AddError(node, "I2DataWriter", "Source Data Type Name is empty");
                    return;
                }

                if (string.IsNullOrEmpty(sourceDataField))
                {
                    AddError(node, "I2DataWriter", "Source Data Field Name is empty");
                    return;
                }

                if (string.IsNullOrEmpty(targetDataType))
                {
                    AddError(node, "I2DataWriter", "Target Data Type Name is empty");
                    return;
                }

                if (string.IsNullOrEmpty(targetDataField))
                {
                    AddError(node, "I2DataWriter", "Target Data Field Name is empty");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");
                string typeLower = type.ToLower();

                if (typeLower != sourceDataType.ToLower())
                {
                    AddError(node, "I2DataWriter", "DataObject type does not match Source Data Type Name");
                    return;
                }

                XmlElement writerElement = this.CreateChildElement(parentNode, "DataWriter");
                writerElement.SetAttribute("path", node.Path);
                writerElement.SetAttribute("sourceDataType", sourceDataType);
                writerElement.SetAttribute("sourceDataField", sourceDataField);
                writerElement.SetAttribute("targetDataType", targetDataType);
                writerElement.SetAttribute("targetDataField", targetDataField);
            }
        }

        /// <summary>
        /// Lists each I2ScenePreload container with its UseStartTime flag, written as True or False
        /// by bool.ToString.
        /// </summary>
        private void ScenePreloadSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2ScenePreload"))
            {
                bool useStartTime = (bool)node.GetPluginValue("I2ScenePreload", "UseStartTime");

                XmlElement preloadElement = this.CreateChildElement(parentNode, "ScenePreload");
                preloadElement.SetAttribute("path", node.Path);
                preloadElement.SetAttribute("useStartTime", useStartTime.ToString());
            }
        }

        /// <summary>
        /// Creates a stats ref bound to an image clip. The chosen container needs a ref whose name
        /// starts with ImageClip, as ConfigImageClipSearch writes. Its key is reused for this ref,
        /// so the stats, image clip and map refs share one key.
        /// </summary>
        private void ConfigStatsSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Stats"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2Stats", "missing required DataObject plugin");
                    return;
                }

                ISceneExport.IContainer imageClipNode = (ISceneExport.IContainer)node.GetPluginValue("I2Stats", "ImageClipContainer");

                if (imageClipNode == null)
                {
                    AddError(node, "I2Stats", "Image Clip Container not valid");
                    return;
                }

                // If we don't have a reference name, its because the geometry object is low level.
                string imageClipKey = this.GetRefKey(imageClipNode);
                string imageClipName = this.GetRefName(imageClipNode);
                if (string.IsNullOrEmpty(imageClipKey) || string.IsNullOrEmpty(imageClipName) || !imageClipName.StartsWith("ImageClip"))
                {
                    AddError(node, "I2Stats", "Image Clip Container is not a valid I2ImageSequence");
                    return;
                }

                string sequenceType = (string)imageClipNode.GetPluginValue("I2ImageSequence", "SequenceType");
                if (string.IsNullOrEmpty(sequenceType))
                {
                    AddError(node, "I2Stats", "Image Clip Container is not a valid I2ImageSequence");
                    return;
                }

                string type = "LocalImageSequenceStats";
                string type2 = (string)node.GetPluginValue("DataObject", "TypeStr");
                // The data type must be LocalImageSequenceStats in any letter case, and the image
                // clip's sequence type is copied onto the ref as subType.
                if (type2.ToLower() == type.ToLower())
                {
                    XmlElement xmlRef = this.ConfigDataObject(parentNode, node, "I2Stats", "stats", false, false, false, "DataObject", imageClipKey);
                    if (xmlRef != null)
                    {
                        xmlRef.SetAttribute("subType", sequenceType);
                    }
                }
                else
                {
                    AddError(node, "I2Stats", string.Format("DataObject is not of type \"{0}\"", type));
                }
            }
        }

        /// <summary>
        /// I2DataPointDesign refs are not flagged no-lookup.
        /// </summary>
        private void ConfigDataPointDesignSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            ConfigDataObjectDesign(parentNode, node, "I2DataPointDesign", false);
        }

        /// <summary>
        /// Design counterpart of ConfigDataTextSearch. Only LocalTextLabel is accepted, and the
        /// design ref is flagged no-lookup.
        /// </summary>
        private void ConfigDataTextDesignSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2TextDesign"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2TextDesign", "missing required DataObject plugin");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");

                if (type.ToLower() == "localtextlabel")
                {
                    bool isAllowNewLine = (bool)node.GetPluginValue("I2TextDesign", "AllowNewLine");

                    XmlElement textDesignElement = this.ConfigDataObjectDesign(parentNode, node, "I2TextDesign", true);
                    if (textDesignElement != null)
                    {
                        textDesignElement.SetAttribute("allowNewLine", (isAllowNewLine ? "true" : "false"));
                    }
                }
                else
                {
                    AddError(node, "I2TextDesign", "DataObject is not of type \"LocalTextLabel\"");
                }
            }
        }

        /// <summary>
        /// Searches for the DataImage plugin and confirms whether it is a child of the node or not.
        /// </summary>
        /// <param name="node">The ISceneExport.IContainer node to search for children containing the DataImage plugin.</param>
        /// <param name="catalogRoot">The catalog root value we found.</param>
        /// <param name="catalogDirectory">The catalog directory value we found.</param>
        /// <returns>true if the node has a child which is a DataImage. false otherwise.</returns>
        private bool DataImagePluginSearch(ISceneExport.IContainer node, bool allowData3dObject, out string catalogRoot, out string catalogDirectory)
        {
            // The walk covers the container itself and all its descendants but not its siblings,
            // since lookNext is false. Each hit overwrites the previous one, so the last match in
            // depth-first order decides the root and directory.
            string foundCatalogRoot = null;
            string foundCatalogDirectory = null;
            WalkTree(new VisitFunction(
                delegate(XmlElement childParentNode, ISceneExport.IContainer childNode)
                {
                    if (childNode.HasPlugin("DataImage"))
                    {
                        foundCatalogRoot = "image";
                        foundCatalogDirectory = (string)childNode.GetPluginValue("DataImage", "Prefix");
                    }
                    else if (allowData3dObject && childNode.HasPlugin("Data3DObject"))
                    {
                        // Data3DObject counts only when allowed and when the same container lacks
                        // DataImage; it sets the catalog root to geom.
                        foundCatalogRoot = "geom";
                        foundCatalogDirectory = (string)childNode.GetPluginValue("Data3DObject", "Prefix");
                    }
                })
                , null, node, false);

            catalogRoot = foundCatalogRoot;
            catalogDirectory = foundCatalogDirectory;

            // A match whose prefix is null still returns true, since only the root is tested;
            // callers check the directory themselves.
            return !string.IsNullOrEmpty(catalogRoot);
        }

        /// <summary>
        /// Same checks as ConfigDataImageSearch, but writes a design ref. The prefix must be
        /// non-empty and end with a slash: icons/ is accepted and icons is rejected.
        /// </summary>
        private void ConfigDataImageDesignSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2ImageDesign"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2ImageDesign", "missing required DataObject plugin");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");

                if (type.ToLower() == "localimage")
                {
                    string catalogRoot;
                    string catalogDirectory;
                    if (DataImagePluginSearch(node, true, out catalogRoot, out catalogDirectory))
                    {
                        if (string.IsNullOrEmpty(catalogDirectory) || !catalogDirectory.EndsWith("/"))
                        {
                            AddError(node, "I2ImageDesign", string.Format("DataImage or Data3DObject prefix '{0}' does not end with '/'", (catalogDirectory != null) ? catalogDirectory : ""));
                            return;
                        }

                        XmlElement imageDesignElement = this.ConfigDataObjectDesign(parentNode, node, "I2ImageDesign", true);

                        if (imageDesignElement != null)
                        {
                            imageDesignElement.SetAttribute("catalogRoot", catalogRoot);
                            imageDesignElement.SetAttribute("catalogDirectory", catalogDirectory);
                        }
                    }
                    else
                    {
                        AddError(node, "I2ImageDesign", "DataImage or Data3DObject plugins was not found on any child containers");
                    }
                }
                else
                {
                    AddError(node, "I2ImageDesign", "DataObject is not of type \"LocalImage\"");
                }
            }
        }

        /// <summary>
        /// Creates an image ref for a LocalImage container whose subtree holds a DataImage or
        /// Data3DObject, and copies the catalog root and prefix onto the ref.
        /// </summary>
        private void ConfigDataImageSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Image"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2Image", "missing required DataObject plugin");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");

                if (type.ToLower() == "localimage")
                {
                    string catalogRoot;
                    string catalogDirectory;
                    if (DataImagePluginSearch(node, true, out catalogRoot, out catalogDirectory))
                    {
                        if (string.IsNullOrEmpty(catalogDirectory) || !catalogDirectory.EndsWith("/"))
                        {
                            AddError(node, "I2Image", string.Format("DataImage or Data3DObject prefix '{0}' does not end with '/'", (catalogDirectory != null) ? catalogDirectory : ""));
                            return;
                        }

                        XmlElement imageElement = this.ConfigDataObject(parentNode, node, "I2Image", "image", true, false, false);

                        if (imageElement != null)
                        {
                            imageElement.SetAttribute("catalogRoot", catalogRoot);
                            imageElement.SetAttribute("catalogDirectory", catalogDirectory);
                        }
                    }
                    else
                    {
                        AddError(node, "I2Image", "DataImage or Data3DObject plugins was not found on any child containers");
                    }
                }
                else if (type.ToLower() == "localevent")
                {
                }
                else
                {
                    // LocalEvent types fall into the empty branch above and get neither a ref nor
                    // an error; any other type gets this error.
                    AddError(node, "I2Image", "DataObject is not of type \"LocalImage\" or type \"LocalEvent\"");
                }
            }
        }

        private void ConfigDataExternalImageSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // External image refs are flagged no-lookup, while external photo refs below are not.
            this.ConfigDataBaseExternalImageSearch(parentNode, node, "I2ExternalImage", "LocalExternalImage", "externalimage", true);
        }

        private void ConfigDataExternalPhotoSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            this.ConfigDataBaseExternalImageSearch(parentNode, node, "I2ExternalPhoto", "LocalExternalPhoto", "externalphoto", false);
        }

        /// <summary>
        /// Shared by the external image and photo passes. The DataObject type must equal dataType
        /// in any letter case, and a DataImage in the subtree must have an empty prefix. The ref
        /// gets maxSize and minSize as width,height pairs and a fixed externalimage catalog root.
        /// </summary>
        private void ConfigDataBaseExternalImageSearch(XmlElement parentNode, ISceneExport.IContainer node, string type, string dataType, string key, bool noLookupRequired)
        {
            if (node.HasPlugin(type))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, type, "missing required DataObject plugin");
                    return;
                }

                // Sizes are read before the type checks; a later error discards them.
                int maxWidth = (int)node.GetPluginValue(type, "MaxWidth");
                int maxHeight = (int)node.GetPluginValue(type, "MaxHeight");
                int minWidth = (int)node.GetPluginValue(type, "MinWidth");
                int minHeight = (int)node.GetPluginValue(type, "MinHeight");

                string type2 = (string)node.GetPluginValue("DataObject", "TypeStr");

                if (type2.ToLower() == dataType.ToLower())
                {
                    string catalogRoot;
                    string catalogDirectory;
                    // Data3DObject containers do not count here, unlike in the LocalImage passes.
                    if (DataImagePluginSearch(node, false, out catalogRoot, out catalogDirectory))
                    {
                        if (!string.IsNullOrEmpty(catalogDirectory))
                        {
                            AddError(node, type, "DataImage prefix should be empty");
                            return;
                        }

                        XmlElement xmlRef = this.ConfigDataObject(parentNode, node, type, key, noLookupRequired, false, false, "ExternalImage");

                        if (xmlRef != null)
                        {
                            // For example, a maximum of 800 by 600 and a minimum of 100 by 75 are
                            // written as 800,600 and 100,75.
                            xmlRef.SetAttribute("maxSize", string.Format("{0},{1}", maxWidth, maxHeight));
                            xmlRef.SetAttribute("minSize", string.Format("{0},{1}", minWidth, minHeight));
                            xmlRef.SetAttribute("catalogRoot", "externalimage");
                        }
                    }
                    else
                    {
                        AddError(node, type, "DataImage plugin was not found on any child containers");
                    }
                }
                else
                {
                    AddError(node, type, "DataObject is not of type \"" + dataType + "\"");
                }
            }
        }

        private void ConfigDataExternalImageDesignSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            this.ConfigDataBaseExternalImageDesignSearch(parentNode, node, "I2ExternalImageDesign", "LocalExternalImage", "externalimage");
        }

        private void ConfigDataExternalPhotoDesignSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            this.ConfigDataBaseExternalImageDesignSearch(parentNode, node, "I2ExternalPhotoDesign", "LocalExternalPhoto", "externalphoto");
        }

        /// <summary>
        /// Design variant of the same checks, producing a design ref through
        /// ConfigDataObjectDesign.
        /// </summary>
        private void ConfigDataBaseExternalImageDesignSearch(XmlElement parentNode, ISceneExport.IContainer node, string type, string dataType, string key)
        {
            if (node.HasPlugin(type))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, type, "missing required DataObject plugin");
                    return;
                }

                int maxWidth = (int)node.GetPluginValue(type, "MaxWidth");
                int maxHeight = (int)node.GetPluginValue(type, "MaxHeight");
                int minWidth = (int)node.GetPluginValue(type, "MinWidth");
                int minHeight = (int)node.GetPluginValue(type, "MinHeight");

                string type2 = (string)node.GetPluginValue("DataObject", "TypeStr");

                if (type2.ToLower() == dataType.ToLower())
                {
                    string catalogRoot;
                    string catalogDirectory;
                    if (DataImagePluginSearch(node, false, out catalogRoot, out catalogDirectory))
                    {
                        if (!string.IsNullOrEmpty(catalogDirectory))
                        {
                            AddError(node, type, "DataImage prefix should be empty");
                            return;
                        }

                        XmlElement xmlDesignRef = this.ConfigDataObjectDesign(parentNode, node, type, true);

                        if (xmlDesignRef != null)
                        {
                            xmlDesignRef.SetAttribute("maxSize", string.Format("{0},{1}", maxWidth, maxHeight));
                            xmlDesignRef.SetAttribute("minSize", string.Format("{0},{1}", minWidth, minHeight));
                            xmlDesignRef.SetAttribute("catalogRoot", "externalimage");
                        }
                    }
                    else
                    {
                        AddError(node, type, "DataImage plugin was not found on any child containers");
                    }
                }
                else
                {
                    AddError(node, type, "DataObject is not of type \"" + dataType + "\"");
                }
            }
        }

        /// <summary>
        /// Checks an I2Scroller and its linked containers in a fixed order, stopping at the first
        /// problem. It then writes a template ref for the scroll element design and queues the
        /// scroller for WriteScrollers.
        /// </summary>
        private void ConfigScrollerSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2Scroller"))
            {
                if (!node.HasPlugin("Scroller"))
                {
                    AddError(node, "I2Scroller", "missing required Scroller plugin");
                    return;
                }

                ISceneExport.IContainer scrollElementDesignNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "ScrollElementDesignContainer");
                ISceneExport.IContainer linkedObjectNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "LinkedObjectContainer");
                ISceneExport.IContainer textToSpeechNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "TextToSpeechObjectContainer");

                if (scrollElementDesignNode == null)
                {
                    AddError(node, "I2Scroller", "missing Scroll Element Design Container value");
                    return;
                }

                if (!scrollElementDesignNode.HasPlugin("I2ScrollElementDesign"))
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", "missing I2ScrollElementDesign plugin");
                    return;
                }

                if (!scrollElementDesignNode.HasPlugin("DataObject"))
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", "missing DataObject plugin");
                    return;
                }

                // The element design's DataObject must have no field name.
                string scrollerDataField = (string)scrollElementDesignNode.GetPluginValue("DataObject", "FieldName");
                if (!string.IsNullOrEmpty(scrollerDataField))
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", "DataObject fieldName should be empty");
                    return;
                }

                string scrollerDataType = (string)scrollElementDesignNode.GetPluginValue("DataObject", "TypeStr");
                if (string.IsNullOrEmpty(scrollerDataType))
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", "missing DataObject TypeStr value");
                    return;
                }

                ISceneExport.IContainer scrollerDataTableNode = (ISceneExport.IContainer)scrollElementDesignNode.GetPluginValue("I2ScrollElementDesign", "DataTableContainer");
                if (scrollerDataTableNode == null)
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", "missing Data Table Container value");
                    return;
                }

                string scrollerDataTableName = (string)scrollerDataTableNode.GetPluginValue("DataTable", "TableName");
                string scrollerDataTableType = (string)scrollerDataTableNode.GetPluginValue("DataTable", "TypeStr");
                if (string.IsNullOrEmpty(scrollerDataTableName))
                {
                    AddError(scrollerDataTableNode, "DataTable", "missing TableName value");
                    return;
                }

                if (string.IsNullOrEmpty(scrollerDataTableType))
                {
                    AddError(scrollerDataTableNode, "DataTable", "missing TypeStr value");
                    return;
                }

                // Type strings are compared exactly here, letter case included, unlike most other
                // type checks in this class.
                if (scrollerDataType != scrollerDataTableType)
                {
                    AddError(scrollElementDesignNode, "I2ScrollElementDesign", string.Format("DataObject TypeStr '{0}' and DataTable TypeStr '{1}' don't match", scrollerDataType, scrollerDataTableType));
                    return;
                }

                // A linked object is optional. When present it must have the same data type and
                // the very same data table container, compared by path.
                if (linkedObjectNode != null)
                {
                    ISceneExport.IContainer linkedObjectDataTableNode = (ISceneExport.IContainer)linkedObjectNode.GetPluginValue("I2ScrollerLinkedObject", "DataTableContainer");
                    if (linkedObjectDataTableNode == null)
                    {
                        AddError(linkedObjectNode, "I2ScrollerLinkedObject", "missing Data Table Container value");
                        return;
                    }

                    string linkedObjectDataType = (string)linkedObjectNode.GetPluginValue("DataObject", "TypeStr");
                    if (string.IsNullOrEmpty(linkedObjectDataType))
                    {
                        AddError(linkedObjectNode, "I2ScrollerLinkedObject", "missing DataObject TypeStr value");
                        return;
                    }

                    if (scrollerDataType != linkedObjectDataType)
                    {
                        AddError(linkedObjectNode, "I2ScrollerLinkedObject", string.Format("DataObject TypeStr '{0}' and LinkedObject TypeStr '{1}' don't match", scrollerDataType, linkedObjectDataType));
                        return;
                    }

                    if (scrollerDataTableNode.Path != linkedObjectDataTableNode.Path)
                    {
                        AddError(linkedObjectNode, "I2ScrollerLinkedObject", "I2ScrollElementDesign and I2ScrollerLinkedObject DataTables don't match");
                        return;
                    }
                }

                // A text-to-speech container is optional; when present, its I2Audio must be in
                // mode 3.
                if (textToSpeechNode != null)
                {
                    if (!textToSpeechNode.HasPlugin("I2Audio"))
                    {
                        AddError(textToSpeechNode, "TextToSpeechObject", "TextToSpeechObject must have an I2Audio");
                        return;
                    }

                    int audioMode = (int)textToSpeechNode.GetPluginValue("I2Audio", "Mode");

                    if (audioMode != 3)
                    {
                        AddError(textToSpeechNode, "TextToSpeechObject", "I2Audio must be set to Text To Speech");
                        return;
                    }
                }

                // Our key is the template name.
                string key = this.TemplateName(node, scrollElementDesignNode);

                // Name has some info we want.
                string name = String.Format("{0}.{1}.{2}.{3}", "DataTable", scrollerDataTableName, scrollElementDesignNode.Path, scrollElementDesignNode.Name);

                // LocalBulletinCrawl and LocalBulletinCrawlAudio keep an empty key and are neither
                // configurable nor no-lookup. Other types get a generated braced key, and only
                // LocalTextLabel and LocalImage are flagged no-lookup.
                string generatedKey = string.Empty;

                // Bullet Crawls have no keys.
                bool configurable = false;
                bool noLookupRequired = false;
                if (scrollerDataType != "LocalBulletinCrawl" && scrollerDataType != "LocalBulletinCrawlAudio")
                {
                    generatedKey = this.GenerateNodeKey(scrollElementDesignNode, scrollerDataType);
                    configurable = true;
                    noLookupRequired = (scrollerDataType == "LocalTextLabel" || scrollerDataType == "LocalImage");
                }

                // maxItems is 1 for LocalEvent and -1 otherwise, the same value AddRef writes for
                // templates by default.
                string maxItems = "-1";

                if (scrollerDataType == "LocalEvent")
                {
                    maxItems = "1";
                }

                // The ref is recorded under the element design's path, not the scroller's, so
                // GetRefKey on the design container finds it later.
                this.AddRef(parentNode, scrollElementDesignNode, name, generatedKey, scrollElementDesignNode.Name, scrollerDataType, noLookupRequired, null, null, configurable, key, null, maxItems);

                if (linkedObjectNode != null)
                {
                    // The linked object's ref enters refs under its own path, so key and template
                    // lookups work for it, but its XML element is detached from the output just
                    // below.
                    XmlElement linkedObjectRefNode = this.AddRef(parentNode, linkedObjectNode, name, generatedKey, linkedObjectNode.Name, scrollerDataType, noLookupRequired, null, null, configurable, key, null, maxItems);

                    // Remove it so the scenefiller doesn't write it.
                    linkedObjectRefNode.ParentNode.RemoveChild(linkedObjectRefNode);
                }

                // Only containers that passed every check reach the queue.
                this.scrollers.Add(node);
            }
        }

        /// <summary>
        /// Runs after the walks and writes one Scroller element per queued container, re-reading
        /// its plugin values. The key is the element design's current ref key in braces, or empty
        /// when that key is empty.
        /// </summary>
        private void WriteScrollers(XmlElement parentNode)
        {
            foreach (ISceneExport.IContainer node in this.scrollers)
            {
                // Create the scroller node.
                ISceneExport.IContainer scrollElementDesignNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "ScrollElementDesignContainer");
                ISceneExport.IContainer linkedObjectNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "LinkedObjectContainer");
                ISceneExport.IContainer textToSpeechNode = (ISceneExport.IContainer)node.GetPluginValue("I2Scroller", "TextToSpeechObjectContainer");

                if (scrollElementDesignNode != null)
                {
                    string scrollerDataType = (string)scrollElementDesignNode.GetPluginValue("DataObject", "TypeStr");
                    if (!string.IsNullOrEmpty(scrollerDataType))
                    {
                        int scrollMode = (int)node.GetPluginValue("Scroller", "mode");
                        int scrollType = (int)node.GetPluginValue("I2Scroller", "Mode");

                        // Scroller plugin mode 0 maps to Scroll and any other value to Flip;
                        // I2Scroller mode 1 maps to Single and any other value to Multi.
                        string scrollModeStr = (scrollMode == 0) ? "Scroll" : "Flip";
                        string scrollTypeStr = (scrollType == 1) ? "Single" : "Multi";

                        // For example, a flip-mode scroller is named Scroller.Flip followed by its
                        // path and name, joined by dots.
                        string scrollerName = string.Format("Scroller.{0}.{1}.{2}", scrollModeStr, node.Path, node.Name);
                        string scrollerKey = this.GetRefKey(scrollElementDesignNode);

                        XmlElement scrollerNode = this.CreateChildElement(parentNode, "Scroller");
                        scrollerNode.SetAttribute("name", scrollerName);
                        scrollerNode.SetAttribute("type", scrollerDataType);
                        scrollerNode.SetAttribute("mode", scrollTypeStr);

                        if (string.IsNullOrEmpty(scrollerKey))
                        {
                            scrollerNode.SetAttribute("key", "");
                        }
                        else
                        {
                            scrollerNode.SetAttribute("key", "{" + scrollerKey + "}");
                        }

                        if (linkedObjectNode != null)
                        {
                            scrollerNode.SetAttribute("linkedObject", linkedObjectNode.Name);
                        }

                        if (textToSpeechNode != null)
                        {
                            // Text-to-speech details are the director name from the container's
                            // I2Audio plugin and the container's path.
                            string ttsDirectorName = (string)textToSpeechNode.GetPluginValue("I2Audio", "TTSAudioDirector");

                            scrollerNode.SetAttribute("ttsAudioDirector", ttsDirectorName);

                            string ttsPath = textToSpeechNode.Path;
                            scrollerNode.SetAttribute("ttsAudioPath", ttsPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a configurable LocalPlaylistScroller ref for each I2PlaylistScroller with no
        /// further checks. Type 0, 1 and 2 map to text, image and progressbar, and any other value
        /// leaves scrollType empty.
        /// </summary>
        private void ConfigPlaylistScrollerSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2PlaylistScroller"))
            {
                string key = "LocalPlaylistScroller";

                string generatedKey = this.GenerateNodeKey(node, key);
                string name = this.ObjectName(node, "PlaylistScroller", generatedKey);
                string geoRefType = this.GeoRefType(node);

                int type = (int)node.GetPluginValue("I2PlaylistScroller", "Type");
                string scrollType = "";
                if (type == 0) scrollType = "text";
                else if (type == 1) scrollType = "image";
                else if (type == 2) scrollType = "progressbar";

                XmlElement xmlRef = this.AddRef(parentNode, node, name, generatedKey, node.Name, key, false, geoRefType, null, true);
                if (xmlRef != null)
                {
                    xmlRef.SetAttribute("scrollType", scrollType);
                }
            }
        }

        /// <summary>
        /// Layout pass that checks a playlist scroller against its director and element designs. It
        /// writes a PlaylistScroller element with frame-based timing and one Container entry per
        /// matching element design.
        /// </summary>
        private void PlaylistScrollerSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2PlaylistScroller"))
            {
                string refName = this.GetRefName(node);
                if (string.IsNullOrEmpty(refName))
                {
                    AddError(node, "I2PlaylistScroller", "Playlist scroller is not a data reference");
                    return;
                }

                string directorName = (string)node.GetPluginValue("I2PlaylistScroller", "DirectorName");
                if (string.IsNullOrEmpty(directorName))
                {
                    AddError(node, "I2PlaylistScroller", "Director Name value is empty");
                    return;
                }

                ISceneExport.IDirector directorNode = Scene.Stage.FindDirector(directorName);
                if (directorNode == null)
                {
                    AddError(node, "I2PlaylistScroller", string.Format("'{0}' is not a director", directorName));
                    return;
                }

                float offset = (float)node.GetPluginValue("I2PlaylistScroller", "PlayOffset");
                // Offsets are entered in seconds and converted to frames at 30 per second,
                // truncated toward zero; 1.5 gives 45 and -0.02 gives 0.
                int firstFrame = (int)(offset * 30.0);

                int type = (int)node.GetPluginValue("I2PlaylistScroller", "Type");
                string scrollType = "";
                if (type == 0) scrollType = "text";
                else if (type == 1) scrollType = "image";
                else if (type == 2) scrollType = "progressbar";

                int delay = (int)node.GetPluginValue("I2PlaylistScroller", "InitialDelay");

                float delayOffset = (float)node.GetPluginValue("I2PlaylistScroller", "DelayOffset");
                int delayFrames = (int)(delayOffset * 30.0);
                // A negative delay offset is allowed only when items are skipped at the start. For
                // example, Initial Delay 0 with -0.5 seconds, which is -15 frames, is rejected.
                if (delay == 0 && delayFrames < 0)
                {
                    AddError(node, "I2PlaylistScroller", "Delay Offset cannot be < 0 if no products are skipped (Initial Delay = 0)");
                    return;
                }

                int leadOutDelay = (int)node.GetPluginValue("I2PlaylistScroller", "LeadOutDelay");
                float leadOutDelayOffset = (float)node.GetPluginValue("I2PlaylistScroller", "LeadOutDelayOffset");
                int leadOutFrames = (int)(leadOutDelayOffset * 30.0);
                if (leadOutDelay == 0 && leadOutFrames < 0)
                {
                    AddError(node, "I2PlaylistScroller", "LeadOutDelayOffset cannot be less than zero if no products are skipped at the end (LeadOutDelay = 0)");
                    return;
                }

                // Any start delay on a text or image scroller requires a pause event named Delay
                // on frame 0 of the same director.
                if ((delay > 0 || delayFrames != 0) && type != 2) // When we have a delay and it isn't a progress bar
                {
                    bool hasDelay = false;
                    foreach (ISceneExport.IDirectorEvent e in directorNode.Events)
                    {
                        if (e.Name == "Delay" && e.Type == ISceneExport.DirectorEventType.Pause && e.Frame == 0)
                        {
                            hasDelay = true;
                            break;
                        }
                    }

                    if (!hasDelay)
                    {
                        AddError(node, "I2PlaylistScroller", string.Format("Director '{0}' requires a Pause Point named '{1}' on frame 0 when using the delay settings", directorName, "Delay"));
                        return;
                    }
                }

                int delayVisibilityFrames = (int)node.GetPluginValue("I2PlaylistScroller", "DelayVisibilityFrames");
                int initialTransitionFrames = (int)node.GetPluginValue("I2PlaylistScroller", "InitialTransitionFrames");
                int finalTruncatedFrames = (int)node.GetPluginValue("I2PlaylistScroller", "FinalTruncatedFrames");
                int repeatedItemCount = (int)node.GetPluginValue("I2PlaylistScroller", "RepeatedItemCount");

                bool failed = false;
                // Only direct children are scanned. Element designs that target a different
                // scroller are ignored, and a missing target on any child stops the pass.
                List<ISceneExport.IContainer> children = new List<IContainer>();
                this.WalkChildren(new VisitFunction(
                    delegate(XmlElement childParentNode, ISceneExport.IContainer childNode)
                    {
                        if (childNode.HasPlugin("I2PlaylistScrollElementDesign"))
                        {
                            ISceneExport.IContainer validNode = (ISceneExport.IContainer)childNode.GetPluginValue("I2PlaylistScrollElementDesign", "TargetScrollerContainer");
                            if (validNode == null)
                            {
                                AddError(childNode, "I2PlaylistScrollElementDesign", "missing Target Scroller Container");
                                failed = true;
                                // This return leaves only the delegate for this child, so the
                                // failed flag carries the stop to the code after the scan.
                                return;
                            }

                            if (validNode.Path == node.Path)
                            {
                                children.Add(childNode);
                            }
                        }
                    })
                    , null, node);

                if (failed)
                {
                    return;
                }

                if (children.Count == 0)
                {
                    AddError(node, "I2PlaylistScroller", "has no I2PlaylistScrollElementDesign children");
                    return;
                }

                // A progress bar D.O. can't have more than one type.
                if (children.Count > 1 && type == 2)
                {   
                    AddError(node, "I2PlaylistScroller", "cannot have more than one I2PlaylistScrollElementDesign child when using ProgressBar mode");
                    return;
                }

                string dataTableName = null;
                string dataType = null;
                foreach (ISceneExport.IContainer childNode in children)
                {
                    if (!childNode.HasPlugin("DataObject"))
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "missing DataObject plugin");
                        return;
                    }

                    if (!childNode.HasPlugin("ControlDPObject"))
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "missing ControlDPObject plugin");
                        return;
                    }

                    string childContainerDataType = (string)childNode.GetPluginValue("DataObject", "TypeStr");
                    if (string.IsNullOrEmpty(childContainerDataType))
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "missing DataObject TypeStr value");
                        return;
                    }

                    // ControlDPObject type must be 0, the copy mode named in the error text, and
                    // the value must come from a table.
                    int childContainerType = (int)childNode.GetPluginValue("ControlDPObject", "type");
                    if (childContainerType != 0)
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "ControlDPObject type not set to \"Object to COPY\"");
                        return;
                    }

                    bool childControlDPType = (bool)childNode.GetPluginValue("ControlDPObject", "isTable");
                    if (!childControlDPType)
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "ControlDPObject value is from table should be 'on'");
                        return;
                    }

                    string childControlTableName = (string)childNode.GetPluginValue("ControlDPObject", "tableName");
                    if (string.IsNullOrEmpty(childControlTableName))
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "ControlDPObject missing Table Name value");
                        return;
                    }

                    // The description holds the item offset and must round-trip exactly through
                    // Int32.Parse. For example, 7 passes, while 007, +7, -1 and 7.5 are rejected.
                    string childContainerOffset = (string)childNode.GetPluginValue("ControlDPObject", "description");
                    if (!string.IsNullOrEmpty(childContainerOffset))
                    {
                        try
                        {
                            int test = Int32.Parse(childContainerOffset);
                            if (test < 0 || test.ToString() != childContainerOffset)
                            {
                                throw new Exception();
                            }
                        }
                        catch (Exception)
                        {
                            AddError(childNode, "I2PlaylistScrollElementDesign", "ControlDPObject Description must be a whole number and >= 0");
                            return;
                        }
                    }
                    else
                    {
                        AddError(childNode, "I2PlaylistScrollElementDesign", "ControlDPObject Description must be a whole number and >= 0");
                        return;
                    }

                    // The first child that passes fixes the data type and table name, and every
                    // later child must match both exactly.
                    if (dataTableName == null || dataType == null)
                    {
                        // Copy the defaults from the first one we encounter.
                        dataTableName = childControlTableName;
                        dataType = childContainerDataType;
                    }
                    else
                    {
                        // Make sure the remaining children match.  There can not be more than one dataType and one dataTableName.
                        if (dataType != childContainerDataType)
                        {
                            AddError(childNode, "I2PlaylistScrollElementDesign", string.Format("DataObject TypeStr '{0}' doesn't match '{1}'", dataType, childContainerDataType));
                            return;
                        }

                        if (dataTableName != childControlTableName)
                        {
                            AddError(childNode, "I2PlaylistScrollElementDesign", string.Format("ControlDPObject Table Name '{0}' doesn't match '{1}'", dataTableName, childControlTableName));
                            return;
                        }
                    }
                }


                // Start writing output.

                XmlElement playlistElement = this.CreateChildElement(parentNode, "PlaylistScroller");
                playlistElement.SetAttribute("path", node.Path);
                playlistElement.SetAttribute("timeline", directorName);
                playlistElement.SetAttribute("dataTable", dataTableName);
                playlistElement.SetAttribute("dataType", dataType);
                playlistElement.SetAttribute("scrollType", scrollType);
                // offset is in frames, not the seconds entered on the plugin.
                playlistElement.SetAttribute("offset", firstFrame.ToString());
                playlistElement.SetAttribute("delay", delay.ToString());
                playlistElement.SetAttribute("delayOffset", delayFrames.ToString());
                playlistElement.SetAttribute("leadOutDelay", leadOutDelay.ToString());
                playlistElement.SetAttribute("leadOutDelayOffset", leadOutFrames.ToString());
                playlistElement.SetAttribute("delayVisibilityFrames", delayVisibilityFrames.ToString());
                playlistElement.SetAttribute("initialTransitionFrames", initialTransitionFrames.ToString());
                playlistElement.SetAttribute("finalTruncatedFrames", finalTruncatedFrames.ToString());
                playlistElement.SetAttribute("repeatedItemCount", repeatedItemCount.ToString());

                foreach (ISceneExport.IContainer childNode in children)
                {
                    // The offset text was checked above, so it is written unchanged.
                    string childContainerOffset = (string)childNode.GetPluginValue("ControlDPObject", "description");

                    XmlElement containerElement = this.CreateChildElement(playlistElement, "Container");
                    containerElement.SetAttribute("path", childNode.Path);
                    containerElement.SetAttribute("offset", childContainerOffset);
                }
            }
        }

        /// <summary>
        /// Lists I2WarningPolygons containers that also have GeoPolygonManager with a design
        /// target; the target itself is not written.
        /// </summary>
        private void WarningPolygonsSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("I2WarningPolygons"))
            {
                if (!node.HasPlugin("GeoPolygonManager"))
                {
                    AddError(node, "I2WarningPolygons", "missing required GeoPolygonManager plugin");
                    return;
                }

                ISceneExport.IContainer geoNode = (ISceneExport.IContainer)node.GetPluginValue("GeoPolygonManager", "DesignTargetContainer");

                if (geoNode == null)
                {
                    AddError(node, "GeoPolygonManager", "missing Design Target Container value");
                    return;
                }

                XmlElement warningPolygonsElement = this.CreateChildElement(parentNode, "WarningPolygons");
                warningPolygonsElement.SetAttribute("path", node.Path);
            }
        }

        /// <summary>
        /// Lists each CWMClient container that has a non-empty CMR path, keeping only the file name
        /// part of that path.
        /// </summary>
        private void MapSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            if (node.HasPlugin("CWMClient"))
            {
                string cmrPath = (string)node.GetPluginValue("CWMClient", "CMR");
                if(!String.IsNullOrEmpty(cmrPath))
                { 
                    XmlElement mapElement = this.CreateChildElement(parentNode, "Map");
                    mapElement.SetAttribute("path", node.Path);
                    mapElement.SetAttribute("type", "CWMClient");
                    mapElement.SetAttribute("fileName", Path.GetFileName(cmrPath));
                }
            }
        }

        /// <summary>
        /// Runs on every container, whatever its plugins, and reports image settings the export
        /// rejects. It writes nothing to the XML.
        /// </summary>
        private void ValidateSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Validate images.
            if (!String.IsNullOrEmpty(node.DynamicTextureScenePath))
            {
                string msg = "Texture Optimization should be set to Quality";
                AddError(node, "IMAGE", msg);
            }

            if (!String.IsNullOrEmpty(node.ImageAlphaPath))
            {
                string msg = "Combining an Alpha texture is not allowed";
                AddError(node, "IMAGE", msg);
            }

            if (!String.IsNullOrEmpty(node.ImageBlendPath))
            {
                string msg = "Combining a Blend texture is not allowed";
                AddError(node, "IMAGE", msg);
            }
        }

        /// <summary>
        /// Determines if an integer is a power of 2.
        /// </summary>
        /// <param name="v">The int to compare.</param>
        /// <returns>True if a power of 2, false otherwise.</returns>
        private bool IsPowOf2(int v)
        {
            if (v == 0) return false;

            return ((v & (v - 1)) == 0);
        }

        /// <summary>
        /// Fix any large textures.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="node"></param>
        private void FixTextureSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {

        }

        /// <summary>
        /// Querys the MinMaxControllers container for export information.
        /// </summary>
        /// <param name="parentNode">The parent xml node.</param>
        /// <param name="node">The container node.</param>
        private void MinMaxControllersSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Requires an existing sequence group from the ConfigDataObject passes and a field
            // name. Mode indexes fixed max, fixed min and full range; DataRange is read only for
            // the first two, leaving 0 for full range.
            if (node.HasPlugin("I2MinMaxController"))
            {
                int groupIndex = (int)node.GetPluginValue("I2MinMaxController", "SequenceGroup");

                if (!this.sequences.ContainsKey(groupIndex))
                {	
                    this.AddError(node, "I2MinMaxController", string.Format("Sequence Group '{0}' does not exists", groupIndex));
                    return;
                }
                string fieldName = (string)node.GetPluginValue("I2MinMaxController", "FieldName");
                if (string.IsNullOrEmpty(fieldName))
                {
                    this.AddError(node, "I2MinMaxController", "Field Name is empty");
                    return;
                }

                string[] modeTypes = { "fixed max", "fixed min", "full range" };
                int modeIndex = (int)node.GetPluginValue("I2MinMaxController", "Mode");
                float dataRange = 0;
                if (modeIndex < 2)
                {
                    dataRange = (float)node.GetPluginValue("I2MinMaxController", "DataRange");
                }

                XmlElement minMaxElement = this.CreateChildElement(parentNode, "MinMaxController");
                minMaxElement.SetAttribute("path", node.Path);
                minMaxElement.SetAttribute("fieldName", fieldName);
                minMaxElement.SetAttribute("sequenceGroup", groupIndex.ToString());
                minMaxElement.SetAttribute("type", modeTypes[modeIndex]);
                minMaxElement.SetAttribute("dataRange", dataRange.ToString());
            }
        }

        /// <summary>
        /// Querys the PausePointControllers container for export information.
        /// </summary>
        /// <param name="parentNode">The parent xml node.</param>
        /// <param name="node">The container node.</param>
        private void PausePointControllersSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Writes a PausePointController for containers with DataObject, a field name and a
            // director name; TotalDurationOffset is copied as an integer.
            if (node.HasPlugin("I2PausePointController"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2PausePointController", "missing required DataObject plugin");
                    return;
                }

                string fieldName = (string)node.GetPluginValue("I2PausePointController", "FieldName");
                if (string.IsNullOrEmpty(fieldName))
                {
                    this.AddError(node, "I2PausePointController", "Field Name is empty");
                    return;
                }
                string directorName = (string)node.GetPluginValue("I2PausePointController", "Name");
                if (string.IsNullOrEmpty(directorName))
                {
                    this.AddError(node, "I2PausePointController", "Director Name is empty");
                    return;
                }

                int totalDurationOffset = (int)node.GetPluginValue("I2PausePointController", "TotalDurationOffset");

                XmlElement pausePointElement = this.CreateChildElement(parentNode, "PausePointController");
                pausePointElement.SetAttribute("path", node.Path);
                pausePointElement.SetAttribute("fieldName", fieldName);
                pausePointElement.SetAttribute("name", directorName);
                pausePointElement.SetAttribute("totalDurationOffset", totalDurationOffset.ToString());
            }
        }

        private void SceneTransitionInfoSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Each qualifying container appends its own SceneTransitionInfo to the layout root, so
            // several such containers give several elements.
            if (node.HasPlugin("I2SceneTransitionInfo"))
            {
                string initialPausePointName = (string)node.GetPluginValue("I2SceneTransitionInfo", "InitialPausePointName");
                if (string.IsNullOrEmpty(initialPausePointName))
                {
                    this.AddError(node, "I2SceneTransitionInfo", "Initial Pause Point Name is empty");
                    return;
                }
                int initialOffsetFrames = (int) node.GetPluginValue("I2SceneTransitionInfo", "InitialOffsetFrames");

                XmlElement sceneTransitionInfo = this.CreateChildElement(parentNode, "SceneTransitionInfo");
                sceneTransitionInfo.SetAttribute("initialPausePoint", initialPausePointName);
                sceneTransitionInfo.SetAttribute("initialOffsetFrames", initialOffsetFrames.ToString());               
            }
        }

        private void MovieSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Layout pass for movie refs from ConfigMovieSearch. Containers without a
            // LocalMovieClip ref are skipped without an error. The element's path is the movie
            // container's path, not this container's.
            if (node.HasPlugin("I2MovieClip"))
            {
                string refName = this.GetRefName(node);
                if (string.IsNullOrEmpty(refName))
                {
                    return;
                }

                string refDataType = this.GetRefDataType(node);
                if (string.IsNullOrEmpty(refDataType) || refDataType.ToLower() != "localmovieclip")
                {
                    return;
                }

                string eventName = (string)node.GetPluginValue("I2MovieClip", "PausePointName");
                if (string.IsNullOrEmpty(eventName))
                {
                    AddError(node, "I2MovieClip", "Pause Point Name is empty");
                    return;
                }

                ISceneExport.IContainer movieNode = (ISceneExport.IContainer)node.GetPluginValue("I2MovieClip", "MovieContainer");
                if (movieNode == null)
                {
                    AddError(node, "I2MovieClip", "missing Movie Container value");
                    return;
                }

                int delayFrames = (int)node.GetPluginValue("I2MovieClip", "InitialDelayFrames");

                XmlElement movieElement = this.CreateChildElement(parentNode, "Movie");
                movieElement.SetAttribute("path", movieNode.Path);
                movieElement.SetAttribute("refName", refName); // This is the refname of the data reference
                movieElement.SetAttribute("event", eventName); // This is the pause point name in the director
                movieElement.SetAttribute("start", delayFrames.ToString());
            }
        }

        private void ConfigImageClipSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Creates a LocalImageSequence ref for an imageClip inside a map. Geo ref must be on,
            // memory type must be 2, a sequence type must be set, and a LocalMapView ancestor must
            // have a ref.
            if (node.HasPlugin("I2ImageSequence"))
            {
                if (!node.HasPlugin("imageClip"))
                {
                    AddError(node, "I2ImageSequence", "missing required imageClip plugin");
                    return;
                }

                bool imageClipGeoRef = (bool)node.GetPluginValue("imageClip", "m_iGeoRef");
                if (!imageClipGeoRef)
                {
                    AddError(node, "I2ImageSequence", "imageClip must have Geo Ref option on");
                    return;
                }

                int imageClipMemoryType = (int)node.GetPluginValue("imageClip", "iMemoryType");
                if (imageClipMemoryType != 2)
                {
                    AddError(node, "I2ImageSequence", "imageClip Memory Type option must be set to 'Thread'");
                    return;
                }

                string sequenceType = (string)node.GetPluginValue("I2ImageSequence", "SequenceType");
                if (string.IsNullOrEmpty(sequenceType))
                {
                    AddError(node, "I2ImageSequence", "missing Sequence Type value");
                    return;
                }

                // Find the I2Map parent
                string key = null;
                ISceneExport.IContainer mapNode = node.Parent;
                for (; mapNode != null; mapNode = mapNode.Parent)
                {
                    string dataType = this.GetRefDataType(mapNode);
                    if (!string.IsNullOrEmpty(dataType) && dataType.ToLower() == "localmapview")
                    {
                        key = this.GetRefKey(mapNode);
                        break;
                    }
                }
                if (string.IsNullOrEmpty(key))
                {
                    this.AddError(node, "I2ImageSequence", "must be under an I2Map");
                    return;
                }

                string sequenceDataType = "LocalImageSequence";

                // The image clip takes the map's key instead of generating one, so both refs share
                // a key.
                string generatedKey = key;
                string name = this.ObjectName(node, "ImageClip", generatedKey);
                string geoRefType = this.GeoRefType(node);

                // Once an image clip is attached, the map ref loses its configurable flag. mapSize
                // is copied onto the clip's ref and also stays on the map ref.
                XmlElement mapRef = this.GetRef(mapNode);
                if (mapRef != null)
                {
                    mapRef.RemoveAttribute("configurable");
                }

                XmlElement refElement = this.AddRef(parentNode, node, name, generatedKey, "Map", sequenceDataType, false, geoRefType, null, true, null, sequenceType);
                if (refElement != null)
                {
                    // Move our mapSize attribute from the parent if there is one.
                    string mapSize = this.GetRefAttribute(mapNode, "mapSize");
                    if (mapSize != null)
                    {
                        refElement.SetAttribute("mapSize", mapSize);
                    }
                }
            }
        }

        private void ConfigMapSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Checks a map container's CWMClient and the scene's 3DMapSetting plugin, and rejects
            // any 3DBorder in the subtree not set to Controlled. It then writes a LocalMapView ref
            // with a pixel mapSize.
            if (node.HasPlugin("I2Map"))
            {
                string key = null;
                string name = null;

                int width = 0;
                int height = 0;

                if (node.HasPlugin("CWMClient"))
                {
                    bool cwmUseCmr = (bool)node.GetPluginValue("CWMClient", "UseCmr");
                    if (!cwmUseCmr)
                    {
                        AddError(node, "I2Map", "CWMClient Use CMR is not set");
                        return;
                    }
                    int cwmTextureCompress = (int)node.GetPluginValue("CWMClient", "texCompress");
                    if (cwmTextureCompress != 0)
                    {
                        AddError(node, "I2Map", "CWMClient Texture Compression must be set to None");
                        return;
                    }

                    if (!this.Scene.HasPlugin("3DMapSetting"))
                    {
                        AddError(node, "I2Map", "3DMapSetting Scene plugin required");
                        return;
                    }
                    int sMapWindowMode = (int)this.Scene.GetPluginValue("3DMapSetting", "windowMode");
                    if (sMapWindowMode != 0)
                    {
                        AddError(node, "I2Map", "3DMapSetting Scene plugin Window Mode must be set to Manual");
                        return;
                    }
                    int sMapUnits = (int)this.Scene.GetPluginValue("3DMapSetting", "windowUnits");
                    if (sMapUnits != 0)
                    {
                        AddError(node, "I2Map", "3DMapSetting Scene plugin Window Units must be set to Percents");
                        return;
                    }
                    int sMapPolygonQuality = (int)this.Scene.GetPluginValue("3DMapSetting", "PolygonQuality");
                    if (sMapPolygonQuality != 3)
                    {
                        AddError(node, "I2Map", "3DMapSetting Scene plugin Polygon Quality must be set to Auto");
                        return;
                    }
                    float sMapPolygonQualityFactor = (float)this.Scene.GetPluginValue("3DMapSetting", "PolygonQualityFactor");
                    if (sMapPolygonQualityFactor != 20.0f)
                    {
                        AddError(node, "I2Map", "3DMapSetting Scene plugin Polygon Quality Factor (%) must be set to 20.0");
                        return;
                    }

                    // This local flag hides the errors field inside this method and only records
                    // whether any border check failed.
                    bool errors = false;
                    // Every 3DBorder in the subtree is checked, including the map container
                    // itself, and each failure is reported before the pass stops.
                    WalkTree(new VisitFunction(
                        delegate(XmlElement childParentNode, ISceneExport.IContainer childNode)
                        {
                            if (childNode.HasPlugin("3DBorder"))
                            {
                                int cwmBorderQuality = (int)childNode.GetPluginValue("3DBorder", "BorderQuality");
                                if (cwmBorderQuality != 0)
                                {
                                    AddError(childNode, "3DBorder", "3DBorder Border Quality must be set to Controlled");
                                    errors = true;
                                    return;
                                }
                            }
                        })
                        , null, node, false);
                    if (errors)
                    {
                        return;
                    }

                    float sceneX;
                    float sceneY;
                    // Resolution 0 uses a 1920 by 1080 base; any other value uses 720 by 540.
                    if (Resolution == 0)
                    {
                        sceneX = 1920.0f;
                        sceneY = 1080.0f;
                    }
                    else
                    {
                        sceneX = 720.0f;
                        sceneY = 540.0f;
                    }

                    // Example: 50 percent width and 25 percent height at resolution 0 give 960 by
                    // 270, truncated to whole pixels.
                    width = (int)((float)this.Scene.GetPluginValue("3DMapSetting", "windowWidthPercents") * sceneX / 100f);
                    height = (int)((float)this.Scene.GetPluginValue("3DMapSetting", "windowHeightPercents") * sceneY / 100f);

                    key = this.GenerateNodeKey(node, "LocalMapView");
                    name = this.ObjectName(node, "CWMClient", key);
                }
                else
                {
                    AddError(node, "I2Map", "missing CWMClient plugins");
                    return;
                }

                string subTypeStr = null;
                // imageryType 0, 1 and 2 give the subtypes Topo, Satellite and Enhanced; other
                // values leave subType off.
                int imageryType = (int)node.GetPluginValue("I2Map", "imageryType");
                if (imageryType == 0)
                {
                    subTypeStr = "Topo";
                }
                else if (imageryType == 1)
                {
                    subTypeStr = "Satellite";
                }
                else if (imageryType == 2)
                {
                    subTypeStr = "Enhanced";
                }

                string geoRefType = this.GeoRefType(node);

                XmlElement xmlRef = this.AddRef(parentNode, node, name, key, "Map", "LocalMapView", false, geoRefType, null, true, null, subTypeStr);
                if (xmlRef != null)
                {
                    xmlRef.SetAttribute("mapSize", string.Format("{0},{1}", width, height));
                }
            }
        }

        private void ConfigMovieSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Creates a LocalMovieClip ref when DataObject and ControlDPObject are present, the
            // movie container has MoGalvavik, and the type is not a weather point. The ref gets
            // catalogRoot movieclip.
            if (node.HasPlugin("I2MovieClip"))
            {
                if (!node.HasPlugin("DataObject"))
                {
                    AddError(node, "I2MovieClip", "missing required DataObject plugin");
                    return;
                }

                if (!node.HasPlugin("ControlDPObject"))
                {
                    AddError(node, "I2MovieClip", "missing required ControlDPObject plugin");
                    return;
                }

                ISceneExport.IContainer movieNode = (ISceneExport.IContainer)node.GetPluginValue("I2MovieClip", "MovieContainer");
                if (movieNode == null)
                {
                    AddError(node, "I2MovieClip", "missing Movie Container value");
                    return;
                }

                if (!movieNode.HasPlugin("MoGalvavik"))
                {
                    AddError(node, "I2MovieClip", "Movie Container missing MoGalvavik plugin");
                    return;
                }

                string type = (string)node.GetPluginValue("DataObject", "TypeStr");
                string desc = (string)node.GetPluginValue("ControlDPObject", "description");

                // we don't want this
                if (node.HasPlugin("WPoint") || type.ToLower() == "weatherpoint")
                {
                    this.AddError(node, "I2MovieClip", "should not be a weather point");
                    return;
                }

                if (type.ToLower() == "localmovieclip")
                {
                    string key = this.GenerateNodeKey(node, type);


                    // Movie ref names embed the MoGalvavik container path, the node path and the key,
                    // so they differ from the "Type.Parent.Path." form parsed in the constructor.
                    string name = String.Format("{0}.{1}.{2}.{3}", "MoGalvavik", movieNode.Path, node.Path, key);
                    string geoRefType = this.GeoRefType(node);

                    XmlElement xmlRef = this.AddRef(parentNode, node, name, key, desc, type, false, geoRefType, null, true);
                    if (xmlRef != null)
                    {
                        xmlRef.SetAttribute("catalogRoot", "movieclip");
                    }
                }
                else
                {
                    AddError(node, "I2MovieClip", "DataObject is not of type \"LocalMovieClip\"");
                }
            }
        }

        /// <summary>
        /// Only data pool output fields that have a key and whose name starts with '#' are listed.
        /// Each key keeps its field names in first-seen order, without duplicates.
        /// </summary>
        private string ExportGraph()
        {
            // The data graph exporter receives this instance and writes the data graph file
            // itself; only its returned node list is used here.
            DataGraph.DataGraphExporter graphExporter = new DataGraph.DataGraphExporter(this);

            DataGraph.DataGraphOutput output = graphExporter.Save(this.scene_datagraph_path);

            Dictionary<string, List<string>> usedFields = new Dictionary<string, List<string>>();
            // Gather which fields are used on which nodes.
            foreach (DataGraph.DataGraphNode node in output.DataGraphNode)
            {
                foreach (DataGraph.DataGraphNode.DataField field in node.OutputFields)
                {
                    // Fields with no key or outside the data pool are skipped. A key whose fields
                    // all lack the # prefix still gets an entry and is printed as (none).
                    if (field.key == null || field.dataType != DataGraph.DataGraphNode.DataField.DataType.DataPool)
                    {
                        continue;
                    }

                    if (!usedFields.ContainsKey(field.key))
                    {
                        usedFields[field.key] = new List<string>();
                    }

                    if (field.fieldName[0] == '#' && !usedFields[field.key].Contains(field.fieldName))
                    {
                        usedFields[field.key].Add(field.fieldName);
                    }
                }
            }

            StringBuilder missing = new StringBuilder();

            // Each key is resolved to a container through the current refs. A key found nowhere,
            // even after splitting off an item, produces no line.
            foreach (KeyValuePair<string, List<string>> entry in usedFields)
            {
                ISceneExport.IContainer node = GetRefContainer(entry.Key);

                if (node != null)
                {
                    // Example line: a tab, then Root/Map (its path): #temp, #wind, then a newline.
                    missing.Append(string.Format("\t{0} ({1}): ", PathName(node), node.Path));

                    bool first = true;
                    foreach (string field in entry.Value)
                    {
                        if (!first)
                        {
                            missing.Append(", ");
                        }
                        missing.Append(field);
                        first = false;
                    }
                    if (first)
                    {
                        missing.Append("(none)");
                    }
                    missing.Append("\n");
                }
                else
                {
                    // Template item keys use the {key}/item format; report them against the template node.
                    if (entry.Key.Contains("/"))
                    {
                        // Example: {ref_3}/2 splits at the first slash into template key {ref_3}
                        // and item 2, and the line shows -2 after the path.
                        int slashpos = entry.Key.IndexOf('/');
                        string templateKey = entry.Key.Substring(0, slashpos);
                        string itemKey = entry.Key.Substring(slashpos + 1);

                        node = GetRefContainer(templateKey);
                        if (node != null)
                        {
                            missing.Append(string.Format("\t{0} ({1})-{2}: ", PathName(node), node.Path, itemKey));

                            bool first = true;
                            foreach (string field in entry.Value)
                            {
                                if (!first)
                                {
                                    missing.Append(", ");
                                }
                                missing.Append(field);
                                first = false;
                            }
                            if (first)
                            {
                                missing.Append("(none)");
                            }
                            missing.Append("\n");
                        }
                    }
                }
            }

            return missing.ToString();
        }

        /// <summary>
        /// These overloads fill the missing template, subtype and maxItems arguments with null.
        /// </summary>
        private XmlElement AddRef(XmlElement parentNode, ISceneExport.IContainer node, string name, string key, string desc, string dataType, bool noLookupRequired, string geoRefType, string sequence, bool configurable)
        {
            return AddRef(parentNode, node, name, key, desc, dataType, noLookupRequired, geoRefType, sequence, configurable, null, null);
        }

        private XmlElement AddRef(XmlElement parentNode, ISceneExport.IContainer node, string name, string key, string desc, string dataType, bool noLookupRequired, string geoRefType, string sequence, bool configurable, string templateName)
        {
            return AddRef(parentNode, node, name, key, desc, dataType, noLookupRequired, geoRefType, sequence, configurable, templateName, null);
        }

        private XmlElement AddRef(XmlElement parentNode, ISceneExport.IContainer node, string name, string key, string desc, string dataType, bool noLookupRequired, string geoRefType, string sequence, bool configurable, string templateName, string subType)
        {
            return AddRef(parentNode, node, name, key, desc, dataType, noLookupRequired, geoRefType, sequence, configurable, templateName, subType, null);
        }

        /// <summary>
        /// Appends a Ref element and records it in refs under the container path. A later AddRef
        /// for the same path replaces the dictionary entry, while the earlier element stays in the
        /// XML.
        /// </summary>
        private XmlElement AddRef(XmlElement parentNode, ISceneExport.IContainer node, string name, string key, string desc, string dataType, bool noLookupRequired, string geoRefType, string sequence, bool configurable, string templateName, string subType, string maxItems)
        {
            XmlElement refElement = this.CreateChildElement(parentNode, "Ref");
            refElement.SetAttribute("name", name);
            // An empty or null key is written as an empty attribute, so every Ref has a key
            // attribute; GetRefKey then returns an empty string rather than null.
            if (string.IsNullOrEmpty(key))
            {
                refElement.SetAttribute("key", "");
            }
            else
            {
                refElement.SetAttribute("key", key);
            }
            refElement.SetAttribute("dataType", dataType);

            // maxItems is written only for template refs and defaults to -1.
            if (!string.IsNullOrEmpty(templateName))
            {
                refElement.SetAttribute("template", templateName);

                if (!string.IsNullOrEmpty(maxItems))
                {
                    refElement.SetAttribute("maxItems", maxItems);
                }
                else
                {
                    refElement.SetAttribute("maxItems", "-1");
                }
            }
            if (!string.IsNullOrEmpty(subType))
            {
                refElement.SetAttribute("subType", subType);

            }
            if (!string.IsNullOrEmpty(desc))
            {
                refElement.SetAttribute("desc", desc);
            }
            if (!string.IsNullOrEmpty(geoRefType))
            {
                refElement.SetAttribute("geoRefType", geoRefType);

            }
            if (!string.IsNullOrEmpty(sequence))
            {
                refElement.SetAttribute("sequence", sequence);
            }
            // Boolean flags are written only when true; a missing attribute means false.
            if (configurable)
            {
                refElement.SetAttribute("configurable", "true");

            }
            if (noLookupRequired)
            {
                refElement.SetAttribute("noLookupRequired", "true");
            }
            this.refs[node.Path] = refElement;
            
            return refElement;
        }

        /// <summary>
        /// Builds Type.ParentPath.Path. with a trailing dot, or Type..Path. for a container with no
        /// parent. Both split into four parts on dots when the paths contain none, which the
        /// constructor relies on.
        /// </summary>
        private string ObjectName(ISceneExport.IContainer node, string type, string name)
        {
            if (node.Parent != null)
            {
                return String.Format("{0}.{1}.{2}.", type, node.Parent.Path, node.Path);
            }

            return String.Format("{0}..{1}.", type, node.Path);
        }

        private string ObjectName(ISceneExport.IContainer node, string type)
        {
            return ObjectName(node, type, (node.Name != null ? node.Name : ""));
        }

        /// <summary>
        /// Joins the target's path and the container's name with a dot; for example P and Label
        /// give P.Label.
        /// </summary>
        private string TemplateName(ISceneExport.IContainer target, ISceneExport.IContainer node)
        {
            return string.Format("{0}.{1}", target.Path, node.Name);
        }

        /// <summary>
        /// Walks through each node in the tree and calls the visit function.
        /// </summary>
        /// <param name="visitFunction">The visit function to call.</param>
        /// <param name="rootNode">The root node.</param>
        internal void WalkTree(VisitFunction visitFunction, XmlElement rootNode, ISceneExport.IContainer node)
        {
            // The three-argument form always continues into siblings.
            this.WalkTree(visitFunction, rootNode, node, true);
        }

        /// <summary>
        /// Walks through each node in the tree and calls the visit function.
        /// </summary>
        /// <param name="visitFunction">The visit function to call.</param>
        /// <param name="rootNode">The root node.</param>
        /// <param name="lookNext">True if the route node is being supplied as a parameter to look at the root node
        /// and all of its sibling nodes for a match.  False if its just recursive code.</param>
        internal void WalkTree(VisitFunction visitFunction, XmlElement rootNode, ISceneExport.IContainer node, bool lookNext)
        {
            // Pre-order: the visitor sees a node before its children, and its children before its
            // later siblings.
            visitFunction(rootNode, node);

            ISceneExport.IContainer updatedNode = node.FirstChild;
            if (updatedNode != null && node.FirstChild.Valid)
            {
                // The child call uses the three-argument form, so all of a node's children are
                // visited by chaining through siblings, whatever lookNext was at the top.
                WalkTree(visitFunction, rootNode, updatedNode);
            }

            // This check is used to avoid the root node and all its siblings being accessed later.
            ISceneExport.IContainer sibling = node.NextSibling;
            if (sibling != null && node.NextSibling.Valid)
            {
                // With lookNext false only the starting node's own siblings are skipped; this
                // keeps subtree walks inside one container.
                if (lookNext)
                {
                    // Siblings are reached by recursion, so call depth grows by one per sibling as
                    // well as per tree level.
                    this.WalkTree(visitFunction, rootNode, node.NextSibling);
                }
            }
        }

        /// <summary>
        /// Walks through all children for a node in a tree and calls the visit function.
        /// </summary>
        /// <param name="visitFunction">The visit function to call.</param>
        /// <param name="rootNode">The root node.</param>
        private void WalkChildren(VisitFunction visitFunction, XmlElement rootNode, ISceneExport.IContainer node)
        {
            // Visits only the direct children, without recursing.
            foreach (ISceneExport.IContainer child in node.Children)
            {
                visitFunction(rootNode, child);
            }
        }

        /// <summary>
        /// Lists files a container loads from fixed locations. Images, alpha and blend images,
        /// referenced geometry and fonts get a .peak suffix; movie and map files of containers
        /// without refs are listed as stored.
        /// </summary>
        private void StaticAssetSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            string path = node.ImagePath;
            // Image paths on DataImage containers are data-driven and appear as dynamic assets
            // instead.
            if (!string.IsNullOrEmpty(path) && !node.HasPlugin("DataImage"))
            {
                this.AddStaticAsset(parentNode, path + ".peak", node);
            }

            path = node.ImageAlphaPath;
            if (!string.IsNullOrEmpty(path))
            {
                this.AddStaticAsset(parentNode, path + ".peak", node);
            }

            path = node.ImageBlendPath;
            if (!string.IsNullOrEmpty(path))
            {
                this.AddStaticAsset(parentNode, path + ".peak", node);
            }

            // Some nodes that have the Reference plugin for other reasons need to be checked.
            if (node.HasPlugin("Reference") && !node.HasPlugin("Data3DObject"))
            {
                // A Reference container that also has Data3DObject is handled in
                // DynamicAssetSearch instead.
                this.AddStaticAsset(parentNode, node.GeomPath + ".peak", node);
            }

            path = node.FontPath;
            if (!string.IsNullOrEmpty(path))
            {
                this.AddStaticAsset(parentNode, path + ".peak", node);
            }


            // key is null when the container has no ref at all, which is different from a ref with
            // an empty key.
            string key = this.GetRefKey(node);
            // Only nodes without a ref get MoGalvavik and CWMClient files listed as static assets.
            // Nodes with a ref are handled as dynamic assets.
            if (key == null)
            {
                // Movies load dynamically so there is no static source to find; we have to get it from the plugin itself.
                if (node.HasPlugin("MoGalvavik"))
                {
                    string clipURI = (string)node.GetPluginValue("MoGalvavik", "ClipURI");
                    if (!string.IsNullOrEmpty(clipURI))
                    {
                        path = clipURI;
                        // Example: C:\x\data\movieClip\a.mov keeps movieClip\a.mov, because the
                        // six characters of \data\ are skipped; AddStaticAsset then turns it into
                        // movieClip/a.mov. Without the marker, the whole URI is listed.
                        int index = clipURI.IndexOf("\\data\\movieClip");
                        if (index >= 0)
                        {
                            path = clipURI.Substring(index + 6);
                        }

                        this.AddStaticAsset(parentNode, path, node);
                    }
                }

                // Same thing goes for cwmClient maps.
                if (node.HasPlugin("CWMClient"))
                {
                    path = (string)node.GetPluginValue("CWMClient", "CMR");
                    if (!string.IsNullOrEmpty(path))
                    {
                        this.AddStaticAsset(parentNode, path, node);
                    }
                }
            }
        }

        /// <summary>
        /// Lists data-driven asset folders: a movie container with its own ref, and DataImage or
        /// Reference-made Data3DObject containers under the nearest ancestor that has DataObject
        /// and a ref.
        /// </summary>
        private void DynamicAssetSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // If we get this inside the node that we need the DataObject to be in, we should be valid.
            string refKey = this.GetRefKey(node);
            if (refKey != null)
            {
                if (node.HasPlugin("MoGalvavik"))
                {
                    this.AddDynamicAsset(parentNode, "movieClip/", "", refKey, "value", false, node);
                }
            }

            // Check the parent and above for a nearby DataObject plugin with a key.
            if (node.Parent == null)
            {
                return;
            }

            // I2Image allows children containers to hold the DataImage.
            ISceneExport.IContainer parentDataObjectNode = this.NodeOrParentHasPlugin(node.Parent, "DataObject");
            if (parentDataObjectNode == null)
            {
                return;
            }

            refKey = this.GetRefKey(parentDataObjectNode);
            // Ancestors without a ref, or whose key starts with external, produce nothing.
            if (refKey == null || refKey.StartsWith("external"))
            {
                return;
            }

            bool isTemplate = this.GetRefTemplate(parentDataObjectNode);

            if (node.HasPlugin("DataImage"))
            {
                string fieldName = (string)node.GetPluginValue("DataImage", "FieldName");
                // The folder is image/ plus the DataImage prefix; for example, prefix icons/ gives
                // image/icons/.
                string prefix = "image/" + (string)node.GetPluginValue("DataImage", "Prefix");
                string suffix = (string)node.GetPluginValue("DataImage", "Suffix") + ".peak";

                this.AddDynamicAsset(parentNode, prefix, suffix, refKey, fieldName, isTemplate, node);
            }

            // Needed if a Data3DObject is created via Reference plugin.
            if(node.HasPlugin("Reference") && node.HasPlugin("Data3DObject"))
            {
                string fieldName = (string)node.GetPluginValue("Data3DObject", "FieldName");
                string prefix = "geom/" + (string)node.GetPluginValue("Data3DObject", "Prefix");
                string suffix = (string)node.GetPluginValue("Data3DObject", "Suffix") + ".peak";

                this.AddDynamicAsset(parentNode, prefix, suffix, refKey, fieldName, isTemplate, node);
            }
        }

        /// <summary>
        /// Turns backslashes into slashes and keeps one element per path in the assets dictionary,
        /// adding a UsedBy line per container. For example, a\b.peak and a/b.peak from two
        /// containers give one entry with two UsedBy children.
        /// </summary>
        private void AddStaticAsset(XmlElement parentNode, string path, ISceneExport.IContainer node)
        {
            path = path.Replace('\\', '/');

            XmlElement assetElement = null;
            if (!assets.ContainsKey(path))
            {
                assetElement = this.CreateChildElement(parentNode, "StaticAsset");
                assetElement.SetAttribute("path", path);
                assets.Add(path, assetElement);
            }
            else
            {
                assetElement = assets[path];
            }

            // Timeline sound clips pass null and get no UsedBy.
            if (node != null)
            {
                XmlElement usedByElement = this.CreateChildElement(assetElement, "UsedBy");
                usedByElement.InnerText = node.Path;
            }
        }

        /// <summary>
        /// Merges entries by the normalized prefix alone. Static and dynamic assets share the
        /// assets dictionary, so a static path equal to a dynamic prefix returns the existing
        /// element.
        /// </summary>
        private void AddDynamicAsset(XmlElement parentNode, string prefix, string suffix, string key, string fieldName, bool template, ISceneExport.IContainer node)
        {
            prefix = prefix.Replace('\\', '/');

            string normalizedPath = prefix; 
            XmlElement assetElement = null;

            if (!assets.ContainsKey(normalizedPath))
            {
                assetElement = this.CreateChildElement(parentNode, "DynamicAsset");
                assetElement.SetAttribute("path", prefix);
                assets.Add(normalizedPath, assetElement);
            }
            else
            {
                assetElement = assets[normalizedPath];
            }

            XmlElement usedByElement = this.CreateChildElement(assetElement, "UsedBy");
            usedByElement.InnerText = node.Path;
        }

        /// <summary>
        /// Gets the geoRefType value, based on the WPosition plugin of the node.
        /// </summary>
        /// <param name="node">The container to check.</param>
        /// <returns>The geoRefType value or null if not set.</returns>
        private string GeoRefType(ISceneExport.IContainer node)
        {
            if (node.HasPlugin("WPosition"))
            {
                return "WPosition";
            }

            return null;
        }

        private string GenerateNodeKey(ISceneExport.IContainer node, string dataType)
        {
            // Shorthand for a braced key.
            return GenerateNodeKey(node, dataType, true);
        }

        private string GenerateNodeKey(ISceneExport.IContainer node, string dataType, bool indirect)
        {
            // A saved key is reused only when the container had a saved ref, the data type matches
            // exactly including letter case, and the saved key has the same braced or bare form.
            if (node != null && !string.IsNullOrEmpty(dataType) && this.savedRefs.ContainsKey(node.Id))
            {
                // The dataType must match.
                // The key must match its likeness. (direct v. indirect)
                if (dataType == GetRefDataType(this.savedRefs[node.Id]) && IsKeyIndirect(this.GetRefKey(this.savedRefs[node.Id])) == indirect)
                {
                    return this.GetRefKey(this.savedRefs[node.Id]);
                }
            }
            
            // Generate us a new reference naming scheme.
            string generatedKey = "ref_";
            // The counter is post-incremented: with nextRef 7 the key is ref_7 and nextRef becomes
            // 8. Indirect keys are wrapped, giving {ref_7}.
            generatedKey += this.nextRef++;
            if (indirect)
            {
                return "{" + generatedKey + "}";
            }

            return generatedKey;
        }

        private bool IsKeyIndirect(string key)
        {
            // A key is indirect when it starts with { and ends with }; bare keys such as system
            // are direct.
            return (key.StartsWith("{") && key.EndsWith("}"));
        }

        private void PluginSearch(XmlElement parentNode, ISceneExport.IContainer node)
        {
            // Dumps every plugin from the PluginObjects catalog that the container has, with one
            // Parameter per declared parameter. A null value leaves the element's text empty.
            XmlElement containerElement = this.CreateChildElement(parentNode, "Container");
            containerElement.SetAttribute("path", node.Path);
            containerElement.SetAttribute("name", node.Name);
            containerElement.SetAttribute("image", node.ImagePath);
            containerElement.SetAttribute("alphaImage", node.ImageAlphaPath);
            containerElement.SetAttribute("blendImage", node.ImageBlendPath);
            containerElement.SetAttribute("geom", node.GeomPath);
            containerElement.SetAttribute("visible", node.Visible.ToString());

            foreach (PluginObjects.PluginObject pluginInfo in PluginObjects.Objects)
            {
                if (node.HasPlugin(pluginInfo.Name))
                {
                    XmlElement pluginElement = this.CreateChildElement(containerElement, "Plugin");
                    pluginElement.SetAttribute("name", pluginInfo.Name);

                    foreach (PluginObjects.PluginParam param in pluginInfo.Params)
                    {
                        object value = node.GetPluginValue(pluginInfo.Name, param.Name);

                        XmlElement paramElement = this.CreateChildElement(pluginElement, "Parameter");
                        if (value != null)
                        {
                            paramElement.InnerText = value.ToString();
                        }
                        paramElement.SetAttribute("name", param.Name);
                        paramElement.SetAttribute("type", param.Type);
                    }
                }
            }
        }

        /// <summary>
        /// Scene-level dump: directors and events written as in WriteTimeline, then scene plugins
        /// from the same catalog.
        /// </summary>
        private void PluginSearch(XmlElement parentNode, ISceneExport.IScene scene)
        {
            XmlElement sceneElement = this.CreateChildElement(parentNode, "Scene");
            sceneElement.SetAttribute("name", scene.Name);
            sceneElement.SetAttribute("path", scene.Path);

            XmlElement stageElement = this.CreateChildElement(sceneElement, "Stage");
            foreach (ISceneExport.IDirector director in scene.Stage.Directors)
            {
                XmlElement directorNode = this.CreateChildElement(stageElement, "Director");
                directorNode.SetAttribute("name", director.Name);
                directorNode.SetAttribute("start", director.Start.ToString());
                directorNode.SetAttribute("duration", director.Duration.ToString());

                foreach (ISceneExport.IDirectorEvent directorEvent in director.Events)
                {
                    XmlElement eventNode = this.CreateChildElement(directorNode, "Event");
                    eventNode.SetAttribute("type", directorEvent.Type.ToString());
                    eventNode.SetAttribute("time", directorEvent.Frame.ToString());
                    eventNode.SetAttribute("duration", directorEvent.Duration.ToString());
                    eventNode.SetAttribute("name", directorEvent.Name.ToString());
                    eventNode.SetAttribute("direction", directorEvent.Direction.ToString());
                }
            }

            foreach (PluginObjects.PluginObject pluginInfo in PluginObjects.Objects)
            {
                if (scene.HasPlugin(pluginInfo.Name))
                {
                    XmlElement pluginElement = this.CreateChildElement(sceneElement, "Plugin");
                    pluginElement.SetAttribute("name", pluginInfo.Name);

                    foreach (PluginObjects.PluginParam param in pluginInfo.Params)
                    {
                        object value = scene.GetPluginValue(pluginInfo.Name, param.Name);

                        XmlElement paramElement = this.CreateChildElement(pluginElement, "Parameter");
                        if (value != null)
                        {
                            paramElement.InnerText = value.ToString();
                        }
                        paramElement.SetAttribute("name", param.Name);
                        paramElement.SetAttribute("type", param.Type);
                    }
                }
            }
        }

        private XmlElement GetRef(ISceneExport.IContainer node)
        {
            // Looks up this export's ref by container path; returns null when this export recorded
            // none.
            string path = node.Path;
            if (this.refs.ContainsKey(path))
            {
                return this.refs[path];
            }
            return null;
        }

        /// <summary>
        /// Finds the container based on the key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private ISceneExport.IContainer GetRefContainer(string key)
        {
            // Linear search over the current refs. Several refs can share a key, such as a map and
            // its image clip, and the first match found while enumerating is returned.
            foreach(KeyValuePair<string, XmlElement>ref_ in this.refs)
            {
                string keytemp = GetRefKey(ref_.Value);
                if (!string.IsNullOrEmpty(keytemp) && keytemp == key)
                {
                    return Scene.GetContainer(ref_.Key);
                }
            }

            return null;
        }

        public string GetRefKey(ISceneExport.IContainer node)
        {
            // Public so the data graph exporter can query keys. Null means no ref; an empty string
            // means a ref with an empty key.
            XmlElement xmlRefNode = this.GetRef(node);
            if (xmlRefNode == null)
            {
                return null;
            }
            return this.GetRefKey(xmlRefNode);
        }

        private string GetRefKey(XmlNode xmlRefNode)
        {
            return this.GetRefAttribute(xmlRefNode, "key");
        }

        public string GetRefName(ISceneExport.IContainer node)
        {
            return this.GetRefAttribute(node, "name");
        }

        public string GetRefDesc(ISceneExport.IContainer node)
        {
            return this.GetRefAttribute(node, "desc");
        }

        public string GetRefDataType(ISceneExport.IContainer node)
        {
            return this.GetRefAttribute(node, "dataType");
        }

        private string GetRefDataType(XmlNode xmlRefNode)
        {
            return this.GetRefAttribute(xmlRefNode, "dataType");
        }

        public bool GetRefTemplate(ISceneExport.IContainer node)
        {
            // True when the ref has a non-empty template attribute, as design and scroller refs
            // do.
            return (!string.IsNullOrEmpty(this.GetRefAttribute(node, "template")));
        }

        public string GetSequence(ISceneExport.IContainer node)
        {
            return this.GetRefAttribute(node, "sequence");
        }

        private string GetSequence(XmlNode xmlRefNode)
        {
            return this.GetRefAttribute(xmlRefNode, "sequence");
        }

        /// <summary>
        /// Gets the sequence group for the given node.
        /// </summary>
        /// <param name="node">The node to check.</param>
        /// <returns>The sequence group number.</returns>
        private int GetSequenceGroup(ISceneExport.IContainer node)
        {
            XmlElement xmlRefNode = this.GetRef(node);
            return this.GetSequenceGroup(xmlRefNode);
        }

        /// <summary>
        /// Gets the sequence group for the given node.
        /// </summary>
        /// <param name="xmlRefNode">The xml node to check.</param>
        /// <returns>The sequence group number.</returns>
        private int GetSequenceGroup(XmlNode xmlRefNode)
        {
            string sequenceAttrib = this.GetRefAttribute(xmlRefNode, "sequence");
            if (string.IsNullOrEmpty(sequenceAttrib))
            {
                return 0;
            }

            // A value such as 12.3 gives 12; a value without exactly one dot gives 0.
            string[] sequenceAttribSplit = sequenceAttrib.Split('.');
            if (sequenceAttribSplit.Length != 2)
            {
                return 0;
            }

            return int.Parse(sequenceAttribSplit[0]);
        }

        public string GetRefAttribute(ISceneExport.IContainer node, string attrib)
        {
            XmlElement xmlRefNode = this.GetRef(node);

            return GetRefAttribute(xmlRefNode, attrib);
        }

        private string GetRefAttribute(XmlNode xmlRefNode, string attrib)
        {
            // A null ref node and a missing attribute both yield null, so callers treat no ref and
            // no attribute alike.
            if (xmlRefNode == null)
            {
                return null;
            }

            XmlAttribute xmlRefNameAttrib = xmlRefNode.Attributes[attrib];
            if (xmlRefNameAttrib == null)
            {
                return null;
            }

            return xmlRefNameAttrib.Value;
        }

        /// <summary>
        /// Gets a user name in the format Domain\UserName.
        /// </summary>
        /// <returns>The string to return.</returns>
        private string GetUserName()
        {
            StringBuilder builder = new System.Text.StringBuilder();

            try
            {
                if (!string.IsNullOrEmpty(System.Environment.UserDomainName))
                {
                    builder.Append(System.Environment.UserDomainName);
                    builder.Append('\\');
                }
            }
            catch (PlatformNotSupportedException)
            {
                //Platform Not Supported for UserDomainName.
            }
            catch (InvalidOperationException)
            {
                //No Network Library installed.
            }

            builder.Append(System.Environment.UserName);

            return builder.ToString();
        }

        private static void ResetLog()
        {
            if (!Directory.Exists(Path.GetDirectoryName(LOG_NAME)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LOG_NAME));
            }
            // Truncates the log to empty; the directory check matters only if the temp folder is
            // missing.
            File.WriteAllText(LOG_NAME, "");
        }

        private static void Log(string msg)
        {
            // The folder is created on each write, so Log works even if ResetLog was never called.
            // ResetLog creates the folder as well.
            if (!Directory.Exists(Path.GetDirectoryName(LOG_NAME)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LOG_NAME));
            }
            // Each line starts with a local timestamp, and the file is opened and closed on every
            // call.
            File.AppendAllText(LOG_NAME, DateTime.Now.ToString("MM/dd/yy H:mm:ss") + " : " + msg + Environment.NewLine);
        }

        /// <summary>
        /// Gets the resolution from the I2SceneExport plugin.
        /// </summary>
        public int Resolution
        {
            get
            {
                // Read from the scene plugin on each access, not cached.
                return (int)this.Scene.GetPluginValue("I2SceneExport", "Resolution");
            }
        }

        /// <summary>
        /// Gets the metadata string from the Scene I2SceneExport plugin.
        /// </summary>
        /// <returns></returns>
        public string GetMetadata()
        {
            if (Scene == null)
            {
                // Failures are returned as name = value text, so ExportMetadata records them as an
                // item named error rather than as an error line.
                return "error = SharpSceneExport.Scene is null";
            }
            string meta = (string)Scene.GetPluginValue("I2SceneExport", "Metadata");
            if (meta == null)
            {
                return "error = SharpSceneExport.Scene.GetPluginValue() returned null";
            }

            return meta;
        }

        /// <summary>
        /// Processes the metadata string.
        /// </summary>
        /// <param name="parentElement">The xml element to export to and parse.</param>
        private void ExportMetadata(XmlElement parentElement)
        {
            try
            {
                string meta = this.GetMetadata();

                // Handle exception cases where the metadata has the / character immediately before the ; character.  This
                // is not the common case, therefore we will split on ';' first for the boundary conditions,
                // then fix them up.  This is an exception case also if we find the characters /; but don't later
                // find =.  Its an error.  Use the ; to delimit, do not treat it as part of the name or value, but discard
                // the / also (This is because the user must have used the /; to escape the ';' character and when our code
                // removes the ';' we don't want to leave a '/' around.  Its a delimiter escape code, not a real / character.)
                bool hasCommonBoundaryCase = meta.Contains("/;");
                // The escape is detected once, and the same flag decides whether the placeholder
                // is put back after the split.
                if (hasCommonBoundaryCase)
                {
                    meta = meta.Replace("/;", "REPLACEMENT-FOR-SLASH-SEMICOLON");
                }

                // Split the key/value pairs.
                string [] metadata = meta.Split(';');

                // If the user escaped the ';' we need to put the ';' string now in place of our replacement, treating it as a single
                // normal character and not a name/value delimiter.
                if (hasCommonBoundaryCase)
                {
                    // Example: a=1;b=x/;y; splits into a=1, b=x;y and a blank piece, giving items
                    // a with value 1 and b with value x;y.
                    for (int i = 0; i < metadata.Length; i++)
                    {
                        metadata[i] = metadata[i].Replace("REPLACEMENT-FOR-SLASH-SEMICOLON", ";");
                    }
                }

                // Write metadata.
                XmlElement metaElement = this.CreateChildElement(parentElement, "Metadata");

                foreach (string m in metadata)
                {
                    // Skip blanks.  This normally occurs only at the end of the entire string.
                    if (string.IsNullOrEmpty(m.Trim()))
                    {
                        continue;
                    }

                    int eqPos = m.IndexOf('=');
                    if (eqPos < 0)
                    {
                        this.AddError("The scene's metadata has no '=' in '" + m + "'");
                        continue;
                    }
                    else if (eqPos == 0)
                    {
                        this.AddError("The scene's metadata has no name before '" + m + "'");
                        continue;
                    }

                    // The name is trimmed but the value is kept as written. For example, k = v
                    // gives name k and a value with a leading space.
                    string theName = m.Substring(0, eqPos).Trim();
                    if (theName.Length == 0)
                    {
                        this.AddError("The scene's metadata has no name before '" + m + "'");
                        continue;
                    }

                    // An = at the very end gives an empty value rather than an error.
                    var theValue = (eqPos == m.Length - 1) ? string.Empty : m.Substring(eqPos + 1);
                    XmlElement itemElement = this.CreateChildElement(metaElement, "Item");
                    itemElement.SetAttribute("name", theName);
                    itemElement.SetAttribute("value", theValue);
                }
            }
            catch (Exception e)
            {
                // Any exception becomes an error line, so metadata problems do not stop the
                // export; items written before the failure are kept.
                this.AddError("Unexpected exception in metadata: " + e.ToString());
            }
        }

        /// <summary>
        /// A visit function delegate.
        /// </summary>
        /// <param name="parentNode">The parent xml node to work with.</param>
        /// <param name="node">The container node to process.</param>
        internal delegate void VisitFunction(XmlElement parentNode, ISceneExport.IContainer node);
    }
}
