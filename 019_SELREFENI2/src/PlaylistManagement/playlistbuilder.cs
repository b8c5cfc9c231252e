/*
 * Turns a presentation's flavor list into one LoadPlaylist XML document. Each flavor is resolved
 * to a theme file, or to the copy-split sentinel, through its flavor file, an optional ruleset and
 * movie checks. Each Window of each theme is then handed to an IDynamicPlaylistEngine, which
 * builds one window playlist. For reload-and-repeat cases the windows are cut to a common length,
 * then merged under one root and flattened into an event document for logging. A failed pass may
 * run once more with a higher Iteration, and the shared playlistParameters object is both read and
 * written along the way.
 */
namespace SELREFEN.I2.PlaylistManagement
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.IO;

	using SELREFEN.SE.Util;
	using SELREFEN.SE.Util.BackChannelEvents;
	using SELREFEN.Util;
	using T = SELREFEN.Util.Logging;
	using SELREFEN.I2.Rulesets;
	using SELREFEN.I2.Util;
	using SELREFEN.I2.Util.DataAccess;
	using SELREFEN.Util.JobProcessor;
	using SELREFEN.I2.Common;

    /// <summary>
    /// Responsible for taking the business rules, flavor, duration and any other necessary bits of information
    /// for a PresentationSpec and assembling the final playlist, which will contain scene definition xml for
    /// each scene in the playlist thread.
    /// </summary>
	public class PlaylistBuilder {
        /// <summary>
        /// Sentinel put in the theme list instead of a file path when a movie copy split was
        /// loaded; GetPlaylistList skips it and GeneratePlaylist looks for it to set
        /// CopySplitWasGenerated.
        /// </summary>
        private const string COPY_SPLIT_THEME = "PlaylistBuilder.CopySplit";

        /// <summary>
        /// For playlists specified to reload and repeat, we attempt to create the playlist a second time if
        /// the first time through did not generate any products.
        /// </summary>
        private const int MaximumAttemptsForReloadAndRepeatPlaylists = 1;

        /// <summary>
        /// Schemas that flavor files are validated against in ProcessFlavorFile; a flavor file
        /// holds either a bare theme attribute or a Ruleset.
        /// </summary>
        private readonly string[] xsds = { Path.Combine(Config.XmlSchemaRoot, "FlavorFile.xsd"), Path.Combine(Config.XmlSchemaRoot, "Ruleset.xsd") };
        /// <summary>
        /// Static, so both tables are shared by every builder; the parameterless GeneratePlaylist
        /// marks them dirty before each run and hands them to a new DynamicPlaylistEngine.
        /// </summary>
        private static GeoImageTable<ImageSequenceDef> imageSeqs = new GeoImageTable<ImageSequenceDef>("ImageSequenceDefs.xml", "ImageSequenceDefs.xsd");
        private static GeoImageTable<CMRDef> cmrs = new GeoImageTable<CMRDef>("CMRDefs.xml", "CMRDefs.xsd");
        private DataAccessLayer dal;
        private PlaylistParameters playlistParameters;
        private JobContext context;
        /// <summary>
        /// Reset at the start of every GeneratePlaylist(ple) call and set from the theme list of
        /// the last pass.
        /// </summary>
        private bool copySplitWasGenerated;

        /// <summary>
        /// Set only by CreateCancelPreviousIterationsDoc, after a reload-and-repeat playlist could
        /// not be generated.
        /// </summary>
        private XmlDocument cleanupPlaylist;

        /// <summary>
        /// DeriveTheme needs the job context to save load info and to load a copy split movie; the
        /// two-argument constructor leaves it null.
        /// </summary>
        public PlaylistBuilder(DataAccessLayer dal, JobContext context, PlaylistParameters playlistParameters)
            : this(dal, playlistParameters) {
            this.context = context;
        }

        public PlaylistBuilder(DataAccessLayer dal, PlaylistParameters playlistParameters) {
            this.dal = dal;
            this.playlistParameters = playlistParameters;
        }

        public bool CopySplitWasGenerated 
        {
            get { return copySplitWasGenerated; }
        }

        public XmlDocument CleanupPlaylist
        {
            get { return cleanupPlaylist; }
        }

        /// <summary>
        /// Entry point with the default engine; tests or callers can pass another engine to the
        /// overload instead.
        /// </summary>
        public XmlDocument GeneratePlaylist()
        {
            imageSeqs.SetDirty(); // ensures that image sequence defs are newly loaded
            cmrs.SetDirty(); // ensures that CMR defs are newly loaded

            return GeneratePlaylist(new DynamicPlaylistEngine(imageSeqs, cmrs));
        }

        /// <summary>
        /// Get a loadplaylist xml doc for the current playlist parameters
        /// </summary>
        /// <param name="ple">Engine used to build the playlist for each window</param>
        /// <returns>The playlist doc, or null if no playlist was generated</returns>
		public XmlDocument GeneratePlaylist(IDynamicPlaylistEngine ple)
		{
            // Reset first so that a null return from the localization check below never reports a
            // copy split from an earlier call.
            copySplitWasGenerated = false;

            // Check for the localization flag and fail if its been disabled
            XmlDocument identityDoc = dal.Get("identity", "identity");
            bool disableLoc;
            // A missing or non-boolean disableLocalization value does not block generation; only a
            // parsed true returns null, before any begin event is logged.
            if (bool.TryParse(XmlUtil.GetNodeValue(identityDoc.SelectSingleNode("identity/disableLocalization")), out disableLoc))
            {
                if (disableLoc)
                {
                    T.Log.Warning("Localization is disabled. Playlist will not be generated");
                    return null;
                }
            }
            // Each call that gets past the localization check logs one begin event here, while
            // each loop pass logs its own end event in the finally block.
            EventLogger.LogEvent(new PlaylistGenBeginEvent(playlistParameters.PresentationId, playlistParameters.FlavorList));

            XmlDocument playlistNode = null;
            XmlDocument eventNode = null;
            bool foundPlaylist = false;
            // Example: with ReloadAndRepeat set, a failed first pass leaves tries=1, which is
            // below 1 + 1, so Iteration is bumped and a second pass runs; after it tries=2 and the
            // loop ends whatever the outcome. Without ReloadAndRepeat there is a single pass.
            int tries = 0;
            while (!foundPlaylist)
            {
                // Cleared each pass so the end event never logs a document from an earlier pass,
                // even when this pass throws.
                eventNode = null;
                playlistNode = null;

                try
                {
                    // Theme resolution, with its rulesets and movie checks, is evaluated again on
                    // every pass.
                    List<string> themeFiles = GetThemeFiles(playlistParameters.FlavorList);
                    List<PlaylistInfo> playlists = GetPlaylistList(themeFiles, ple);
                    // CreatePlaylistDoc returns null when no window playlist was built;
                    // CreatePlaylistEventDoc then gives a bare playlist element.
                    playlistNode = CreatePlaylistDoc(playlists);
                    eventNode = CreatePlaylistEventDoc(playlistNode);

                    tries++;

                    // the ruleset can indicate that the copy split should be loaded,
                    // rather than an actual playlist
                    copySplitWasGenerated = themeFiles.Contains(COPY_SPLIT_THEME);
                    // A copy split ends the loop as a success even when no window playlist exists;
                    // the returned document is then null and CopySplitWasGenerated is the only
                    // sign of success.
                    if (copySplitWasGenerated)
                    {
                        // nothing to receive at all times, so a playlist is not necessary
                        foundPlaylist = true;
                        break;
                    }

                    // can't find playlist if anything was empty
                    if (playlists.Count > 0) 
                        foundPlaylist = playlists.TrueForAll( delegate(PlaylistInfo p) { return !p.IsEmpty; } );

                    // if we didn't find a playlist we may try again if that's what we're supposed to do
                    bool tryAgain = playlistParameters.ReloadAndRepeat && (tries < (1 + MaximumAttemptsForReloadAndRepeatPlaylists));
                    // foundPlaylist stays false for an empty list and otherwise needs every window
                    // non-empty. ReloadAndRepeat in tryAgain is the value GetPlaylistList last
                    // copied from a window's reloadandrepeat attribute, not necessarily the
                    // caller's original setting.
                    if (foundPlaylist || !tryAgain)
                        break;

                    // The next pass sees the raised Iteration in playlistParameters, which are
                    // passed to the engine again.
                    playlistParameters.Iteration += 1;
                }
                finally
                {
                    EventLogger.LogEvent(new PlaylistGenEndEvent(playlistParameters.PresentationId, playlistParameters.FlavorList, eventNode, foundPlaylist));
                }
            }
            // Reached after the last permitted pass failed; a reload-and-repeat failure also
            // prepares a CancelPlaylist doc for the earlier iterations.
            if (!foundPlaylist)
            {
                // log failure
                T.Log.Warning("PlaylistBuilder - Playlist could not be generated. Either no products are enabled after ruleset evaluation or a problem occurred while attempting to build the playlist for the requested duration.");

                // create cleanup playlist doc
                if( playlistParameters.ReloadAndRepeat )
                    CreateCancelPreviousIterationsDoc();

                return null;
            }

            return playlistNode;
        }

        /// <summary>
        /// Merges window playlists under one LoadPlaylist root. totalDuration is the requested
        /// ActualDuration, or, if any window is reload-and-repeat, the smallest window
        /// ActualDuration below it. Example: a request of 1800 with windows of 1200 and 900 gives
        /// 900.
        /// </summary>
        private XmlDocument CreatePlaylistDoc(List<PlaylistInfo> playlists)
        {
            if (playlists.Count == 0)
                return null;

            bool reloadAndRepeat = false;
            playlists.ForEach(delegate(PlaylistInfo p) {
                if( p.ReloadAndRepeat )
                    reloadAndRepeat = true;
            });

            // for reload and repeat playlists, we want to truncate at the duration of the
            // shortest reload and repeat playlist...
            int duration = playlistParameters.ActualDuration;
            if (reloadAndRepeat)
            {
                playlists.ForEach(delegate(PlaylistInfo p)
                {
                    if (p.ActualDuration < duration)
                        duration = p.ActualDuration;
                });
            }

            XmlDocument loadPlaylistDoc = new XmlDocument();

            XmlElement loadPlaylistElement = loadPlaylistDoc.CreateElement("LoadPlaylist");
            loadPlaylistElement.SetAttribute("id", playlistParameters.PresentationId);
            loadPlaylistElement.SetAttribute("totalDuration", duration.ToString());

            // The parameters write their own XML under the root before any window is appended, so
            // it comes first in the document.
            playlistParameters.AddXmlElement(loadPlaylistElement);

            loadPlaylistDoc.AppendChild(loadPlaylistElement);
            foreach (PlaylistInfo info in playlists)
            {
                // A node cannot be appended across documents, so each window's root is
                // deep-imported from its own document.
                XmlNode playlistNode = loadPlaylistDoc.ImportNode(info.Xml.DocumentElement, true);
                loadPlaylistElement.AppendChild(playlistNode);
            }
            return loadPlaylistDoc;
        }

        /// <summary>
        /// Flattens the LoadPlaylist into playlist/window/scene elements for the end event,
        /// resolving each SceneRef's sceneId to the path of the matching Scene in the same Window.
        /// Each Window needs an id, each SceneRef a sceneId and a duration, and a matching Scene
        /// with a path must exist, or the lookups throw.
        /// </summary>
        private XmlDocument CreatePlaylistEventDoc(XmlDocument playlistDoc)
        {
            XmlDocument eventDoc = new XmlDocument();
            XmlElement playlistElem = eventDoc.CreateElement("playlist");
            eventDoc.AppendChild(playlistElem);

            if (playlistDoc != null)
            {
                foreach (XmlNode windowNode in playlistDoc.SelectNodes("LoadPlaylist/Window") )
                {
                    XmlElement windowElem = eventDoc.CreateElement("window");
                    windowElem.SetAttribute("id", windowNode.Attributes["id"].Value);

                    foreach (XmlNode sceneRefNode in windowNode.SelectNodes("SceneSequence/SceneRef"))
                    {
                        XmlElement sceneElem = eventDoc.CreateElement("scene");
                        sceneElem.SetAttribute("id", sceneRefNode.Attributes["sceneId"].Value);
                        string sceneDefPathXPath = String.Format("Scenes/Scene[@id='{0}']/@path", sceneRefNode.Attributes["sceneId"].Value);
                        sceneElem.SetAttribute("path", windowNode.SelectSingleNode(sceneDefPathXPath).InnerText);
                        sceneElem.SetAttribute("duration", sceneRefNode.Attributes["duration"].Value);
                        windowElem.AppendChild(sceneElem);
                    }

                    playlistElem.AppendChild(windowElem);
                }
            }
            return eventDoc;
        }

        /// <summary>
        /// Builds the base presentation id by dropping everything from the last underscore, so
        /// 'abc_def_3' becomes 'abc_def'; an id with no underscore leaves cleanupPlaylist
        /// unchanged.
        /// </summary>
        private void CreateCancelPreviousIterationsDoc() {
            int pos = playlistParameters.PresentationId.LastIndexOf('_');
            if (pos >= 0) {
                cleanupPlaylist = new XmlDocument();

                XmlElement playlistNode = XmlUtil.CreateElement(cleanupPlaylist, "CancelPlaylist");
                playlistNode.SetAttribute("id", playlistParameters.PresentationId.Substring(0, pos));
            }
        }

        /// <summary>
        /// Builds one PlaylistInfo per window of every theme, in flavor order. All windows share
        /// one geo image dictionary, so each image pair is requested once and cut once at the end.
        /// </summary>
        private List<PlaylistInfo> GetPlaylistList(List<string> themeFiles, IDynamicPlaylistEngine ple) {
            List<PlaylistInfo> playlists = new List<PlaylistInfo>();

            // Keep track of geoImage requests so duplicate requests don't need to be made
            Dictionary<string, DataRef> geoImageRefDic = new Dictionary<string, DataRef>();

            // Counted before the skip below, so the first entry is theme 1 even when it is empty
            // or the copy-split sentinel.
            int themeNumber = 0;    // theme iteration
            foreach (string themePath in themeFiles) {
                themeNumber++;

                // skip invalid themes
                if (string.IsNullOrEmpty(themePath) || (themePath == COPY_SPLIT_THEME))
                    continue;

                List<ProductGroupInfo> infolst = GetProductGroupInfoList(themePath);
                foreach (ProductGroupInfo info in infolst) {
                    bool success = false;
                    try {
                        EventLogger.LogEvent(new PlaylistWindowGenBeginEvent(info.Id, themePath));

                        // Written into the shared parameters so the engine sees this window's
                        // setting; the last value written is the one GeneratePlaylist reads
                        // afterwards.
                        playlistParameters.ReloadAndRepeat = info.ReloadAndRepeat;

                        // ... this is where we create a playlist
                        PlaylistInfo playlistInfo = ple.BuildPlaylist(playlistParameters, info.ProductGroups, info.DisplayBuckets, info.DisplayIcons, 
                            info.Repeat, dal, geoImageRefDic);
                        // A null from the engine throws away every playlist built so far and stops
                        // this theme's remaining windows; later themes are still processed.
                        if (playlistInfo == null) {
                            playlists.Clear();
                            break;
                        }

                        // make sure attributes are good
                        XmlElement winElem = (XmlElement)playlistInfo.Xml.SelectSingleNode("Window");
                        // The engine's XML must have a Window root element; the theme's id, its
                        // transition and any scrollWindow overwrite what the engine set.
                        winElem.SetAttribute("id", info.Id);
                        winElem.SetAttribute("transition", info.Transition);
                        if (!string.IsNullOrEmpty(info.ScrollWindow))
                            winElem.SetAttribute("scrollWindow", info.ScrollWindow);

                        playlists.Add(playlistInfo);
                        success = true;
                    } catch (Exception ex) {
                        // Failures are rethrown, wrapped with theme and window, except the
                        // engine's duration failure on the second or a later theme. That one is
                        // swallowed, so the window is left out and its end event reports success
                        // false.
                        if ((themeNumber == 1) || (ex.Message != "DynamicPlaylistEngine unable to build playlist at requested duration"))
                            throw new Exception(string.Format("Failed to build playlist for theme: '{0}' window: '{1}'.", themePath, info.Id), ex);
                    } finally {
                        EventLogger.LogEvent(new PlaylistWindowGenEndEvent(info.Id, themePath, success));
                    }
                }
            }

            // if some playlists were generated, but not all, then truncate all playlists to be the 
            // same length as the one that is the shortest
            if (playlists.Count > 1) {
                // Only the first window's reload-and-repeat flag decides whether the windows are
                // evened out.
                if (playlists[0].ReloadAndRepeat) {
                    PlaylistInfo firstToExpire = null;

                    // Windows with a single fixed product are ignored when picking the shortest,
                    // but they are still truncated below.
                    foreach (PlaylistInfo p in playlists) {
                        if (p.HasSingleFixedProduct)
                            continue;
                        if ((firstToExpire == null) || (p.ActualDuration < firstToExpire.ActualDuration))
                            firstToExpire = p;
                    }

                    // truncate the other windows to the same length as the first window that expires
                    if (firstToExpire != null) {
                        // Example: windows of 600, 450 and 900, none fixed, leave 450 as shortest,
                        // so the 600 and 900 windows are cut to 450.
                        foreach (PlaylistInfo p in playlists) {
                            if (p.ActualDuration > firstToExpire.ActualDuration)
                                TruncatePlaylist(p, firstToExpire.ActualDuration);
                        }
                    }
                }
            }

            // image pairs are assembled in the DataAccessLayer, we now cut the larger 
            // image in half.  we wait til the end so this only happens once for each 
            // unique image pair needed.
            if (geoImageRefDic.Count > 0)
                ImageCutter.CutImages(geoImageRefDic);
            else
                T.Log.Debug("GetPlaylistList() No images to verify/cut.");

            return playlists;
        }

        /// <summary>
        /// Rewrites SceneRef durations so their running total stops at newDuration. The scene that
        /// crosses the limit is cut to the remainder and every later scene gets 0; no scene is
        /// removed. Example: four scenes of 200 with newDuration 450 become 200, 200, 50, 0.
        /// Durations that don't parse as long are left as they are and not counted, and only the
        /// XML changes, not ActualDuration.
        /// </summary>
        private void TruncatePlaylist(PlaylistInfo info, long newDuration) {
            long totalDuration = 0;

            foreach (object o in info.Xml.SelectNodes("Window/SceneSequence/SceneRef")) {
                XmlElement sceneElem = o as XmlElement;
                if (sceneElem != null) {
                    long duration;
                    if( long.TryParse(sceneElem.GetAttribute("duration"), out duration) ) {
                        if( (duration + totalDuration) > newDuration ) {
                            duration = newDuration - totalDuration;
                            sceneElem.SetAttribute("duration", duration.ToString());
                        }
                        totalDuration += duration;
                    }
                }
            }
        }

        /// <summary>
        /// Reads each /Theme/Window of the validated theme file into a ProductGroupInfo, keeping
        /// document order.
        /// </summary>
        private List<ProductGroupInfo> GetProductGroupInfoList(string themePath) {
            List<ProductGroupInfo> infolst = new List<ProductGroupInfo>();

            XmlDocument themeFiles = LoadThemeFiles(themePath);
            foreach (XmlElement windowNd in themeFiles.SelectNodes("/Theme/Window") ) {
                ProductGroupInfo info = new ProductGroupInfo();

                XmlNodeList prodGroupList = windowNd.SelectNodes("ProdGroup");
                info.ProductGroups = ListifyNodeList(prodGroupList);

                XmlNodeList bucketList = windowNd.SelectNodes("DisplayBuckets/DisplayBucket");
                info.DisplayBuckets = ListifyNodeList(bucketList);

                XmlNodeList iconList = windowNd.SelectNodes("DisplayIcons/DisplayIcon");
                info.DisplayIcons = ListifyNodeList(iconList);

                info.Id = windowNd.GetAttribute("id");

                // GetAttribute gives an empty string for a missing attribute, so an absent repeat
                // means false; only 'true' in any letter case turns it on.
                string repeat = windowNd.GetAttribute("repeat").ToLower();
                if (repeat == "true")
                    info.Repeat = true;
                else
                    info.Repeat = false;

                // This attribute name is all lower case, unlike scrollWindow below.
                string reloadAndRepeat = windowNd.GetAttribute("reloadandrepeat").ToLower();
                if( reloadAndRepeat == "true" )
                    info.ReloadAndRepeat = true;
                else
                    info.ReloadAndRepeat = false;

                info.Transition = windowNd.GetAttribute("transition");
                info.ScrollWindow = windowNd.GetAttribute("scrollWindow");

                infolst.Add(info);
            }

            return infolst;
        }
        
        /// <summary>
        /// Example: root 'flavors' and baseName 'news' give 'news.xml' under 'flavors', joined with
        /// the platform separator.
        /// </summary>
        private string BuildPath(string root, string baseName)
        {
            return Path.Combine(root, string.Format("{0}.xml", baseName));
        }

        /// <summary>
        /// Keeps one entry per flavor, in order, including null for any flavor whose theme could
        /// not be derived; GetPlaylistList skips those.
        /// </summary>
        private List<string> GetThemeFiles(IEnumerable<string> flavors)
        {
            List<string> themeFiles = new List<string>();
            foreach (string flavor in flavors)
            {
                themeFiles.Add(GetThemeFile(dal, flavor));
            }
            return themeFiles;
        }

        /// <summary>
        /// Wraps DeriveTheme in paired begin and end events; the end event is logged with success
        /// false even if derivation throws.
        /// </summary>
        private string GetThemeFile(DataAccessLayer dal, string flavor)
        {
            bool success = false;
            string themePath = null;

            EventLogger.LogEvent(new ThemeLoadBeginEvent(flavor));
            try
            {
                themePath = DeriveTheme(dal, flavor);
                if (themePath != null)
                {
                    success = true;
                }
                // Don't negate the above check with defaulting flavor / lookup derivation.
                // Specifying a flavor and no derivation should result in no flavor content
                // at that time
                else
                {
                    // An empty flavor fails without a warning, since no flavor content is expected
                    // for it.
                    if (!string.IsNullOrEmpty(flavor))
                        T.Log.Warning("couldn't derive theme for flavor '{0}'", flavor);
                }
            }
            finally
            {
                EventLogger.LogEvent(new ThemeLoadEndEvent(flavor, themePath, success));
            }

            return themePath;
        }

        /// <summary>
        /// Resolves a flavor to a theme file path, to the copy-split sentinel, or to null. If no
        /// flavor file exists, the flavor name is taken as the theme name. Otherwise the rule
        /// result decides: a non-empty Movie loads a copy split and gives the sentinel, or gives
        /// null if no movie file is found; else the result's Theme is used. A theme name turns into
        /// ThemeRoot/name.xml, which is returned only if that file exists.
        /// </summary>
        private string DeriveTheme(DataAccessLayer dal, string flavor) {
            string flavorFile = "";
            if( !string.IsNullOrEmpty(flavor) )
                flavorFile = BuildPath(Config.FlavorsRoot, flavor);
            string themeName = "";
            T.Log.Debug("DeriveTheme: Checking for existence of flavorFile={0}", flavorFile);
            // An empty flavor leaves flavorFile empty and takes the else branch, where themeName
            // stays empty, so null is returned after the audit record.
            if (!string.IsNullOrEmpty(flavorFile) && File.Exists(flavorFile)) {
                RuleResult result = ProcessFlavorFile(dal, flavorFile);
                if (result != null) {
                    if (!string.IsNullOrEmpty(result.Movie)) {
                        // Check for existence of movie file
                        string movieFile = result.Movie;
                        bool movieFilePresent = false;
                        T.Log.Debug("DeriveTheme:Movie filename={0}", movieFile);
                        if (!Path.IsPathRooted(movieFile)) {
                            movieFile = DataPumpInterface.GetMovieFileName(result.Movie);
                            T.Log.Debug("DeriveTheme: Path is not rooted, Full Movie filename={0}", movieFile);
                        }
                        // A file with the .temp suffix also counts as present.
                        if (File.Exists(movieFile) || File.Exists(movieFile + ".temp")) {
                            movieFilePresent = true;
                            T.Log.Debug("DeriveTheme: File exists for filename={0}", movieFile);
                        }
                        else {
                            // Attempt to load default movie
                            if (Config.DefaultMovieEnabled) {
                                T.Log.Debug("DeriveTheme: Config.DefaultMovieEnabled={0}", Config.DefaultMovieEnabled.ToString());
                                const double playlistDurationRoundingThreshold = 0.05;
                                // Convert.ToInt32 rounds halves to even; adding 0.05 moves values
                                // at a half upward first. Example: Duration 75 gives 2.55 and
                                // looks up duration '3', where 2.5 alone would give 2; Duration 60
                                // gives 2.05, i.e. '2'.
                                double invDurRounded = playlistParameters.Duration / 30d + playlistDurationRoundingThreshold;

                                string path = string.Format("DefaultMovie[@duration='{0}']", Convert.ToInt32(invDurRounded));
                                T.Log.Debug("DeriveTheme: Looking for default movie path={0}", path);
                                XmlNode defaultMovieNode = Config.DefaultMovies.SelectSingleNode(path);
                                if (defaultMovieNode != null) {
                                    // The default movie name is checked as given, without the root
                                    // resolution or .temp check used for the requested movie, and
                                    // it becomes the movieFile passed to the copy split load.
                                    movieFile = defaultMovieNode.Attributes["name"].Value;
                                    T.Log.Debug("DeriveTheme: Looking for default movie filename={0}", movieFile);
                                    T.Log.Warning("Movie {0} does not exist. Attempting to load default movie {1}.", result.Movie, movieFile);
                                    if (File.Exists(movieFile)) {
                                        T.Log.Debug("DeriveTheme: Found default movie filename={0}", movieFile);
                                        movieFilePresent = true;
                                    }
                                }
                                else {
                                    T.Log.Warning("Movie {0} does not exist. Cannot find default movie with path {1}.", result.Movie, path);
                                }
                            }
                        }

                        // Save load info before calling LoadCopySplit because we need to save
                        // the valid state of the loaded movie before we attempt loading it.
                        LoadInfo loadInfo = new LoadInfo();
                        loadInfo.PresentationId = playlistParameters.PresentationId;
                        loadInfo.Duration = playlistParameters.Duration;
                        loadInfo.Time = DateTime.UtcNow;
                        loadInfo.Valid = movieFilePresent;
                        // Valid records only whether a movie file was found, whatever happens in
                        // the load below; saving needs the job context.
                        loadInfo.SaveLoadProperties(context);

                        if (movieFilePresent) {
                            DataPumpInterface dpif = new DataPumpInterface();
                            // result.Movie must be an asset name
                            T.Log.Debug("DeriveTheme: About to call DataPumpInterface.LoadCopySplit() for filename={0}, presentationId={1}", movieFile, playlistParameters.PresentationId);
                            dpif.LoadCopySplit(context, movieFile, playlistParameters.PresentationId);
                            // The sentinel, not a path, goes back through GetThemeFile, so
                            // GeneratePlaylist can report a copy split.
                            themeName = COPY_SPLIT_THEME;
                        }
                        else {
                            // themeName stays empty on this path, so the method returns null.
                            T.Log.Warning("Movie {0} not loaded.  Movie file does not exist.", movieFile);
                            string msg = "Movie [" + movieFile + "] does not exist.";
                            AdAuditRecord.LogEvent(playlistParameters.PresentationId, false, msg);
                        }

                    }
                    else
                        themeName = result.Theme;
                }
                else {
                    T.Log.Debug("DeriveTheme: Returned from ProcessFlavorFile with flavorFile={0}, ruleResult is null", flavorFile);
                    AdAuditRecord.LogEvent(playlistParameters.PresentationId, false, "No decision found.");
                }
            }
            else {
                // The flavor name itself serves as the theme name, so a theme file of that name
                // can still be found below.
                themeName = flavor;
                AdAuditRecord.LogEvent(playlistParameters.PresentationId, false, "Neither a playlist nor a copy split was generated.");
            }

            T.Log.Info("PlaylistBuilder: Flavor={0}, Derived Theme={1}", flavor, themeName);
            if (string.IsNullOrEmpty(themeName)) {
                T.Log.Debug("DeriveTheme: No theme, returning value of null");
                return null;
            }

            if (themeName == COPY_SPLIT_THEME) {
                T.Log.Debug("DeriveTheme: 'Copy Split', returning value of {0}", themeName);
                return themeName;
            }

            string file = BuildPath(Config.ThemeRoot, themeName);
            T.Log.Debug("DeriveTheme: Checking to see if theme file exists, returning value of {0}", File.Exists(file) ? file : "null");
            return File.Exists(file) ? file : null;
        }

        /// <summary>
        /// The flavor parameter holds the flavor file path. A file with no Ruleset child yields its
        /// root theme attribute directly. Otherwise the ruleset's Results are parsed with
        /// ParseRuleResult and evaluated against the data its DataRefs name, and the ruleset is
        /// disposed after evaluation.
        /// </summary>
        private RuleResult ProcessFlavorFile(DataAccessLayer dal, string flavor) {
            XmlDocument xmlDoc = SETools.LoadXmlDocument(flavor, xsds);
            XmlNode rulesetNode = xmlDoc.DocumentElement.SelectSingleNode("Ruleset");
            if (rulesetNode == null) {
                // instead of a ruleset in the flavor file, there will be a theme node
                return new RuleResult { Theme = xmlDoc.DocumentElement.GetAttribute("theme") };
            }

            ProductConfig config = LoadConfig(dal, flavor);
            Dictionary<string, XmlDocument> dataDic = LoadData(config, dal, rulesetNode);

            using (IRuleset<RuleResult> ruleset = XmlParser.parseRulesetXmlDoc<RuleResult>(xmlDoc, "Results", ParseRuleResult)) {
                RuleResult result = ruleset.Evaluate(dataDic);
                return result;
            }
        }

        /// <summary>
        /// Because flavor is the full flavor file path, the config name is that path with
        /// '_Cfg.xml' appended.
        /// </summary>
        private ProductConfig LoadConfig(DataAccessLayer dal, string flavor) {
            IList<string> fileNames = new List<string>();
            fileNames.Add(string.Format("{0}_Cfg.xml", flavor));
            ProductConfig config = ProductConfig.LoadConfig(fileNames, DataViewTimes.BuildDataViewTimes(), dal);

            return config;
        }

        /// <summary>
        /// Returns a dictionary keyed by DataRef name; a later ref with the same name overwrites
        /// the earlier entry.
        /// </summary>
        private Dictionary<string, XmlDocument> LoadData(ProductConfig cfg, DataAccessLayer dal, XmlNode rulesetNode) {
            Dictionary<string, XmlDocument> dataDic = new Dictionary<string, XmlDocument>();

            // load the data wanted by the ruleset
            XmlNodeList dataRefsNodes = rulesetNode.SelectNodes("DataRefs/Ref");
            if (dataRefsNodes == null)
                return dataDic;

            List<DataRef> dataRefs = new List<DataRef>();
            foreach (XmlNode refNode in dataRefsNodes) {
                dataRefs.Add(DataRef.CreateFromNode(refNode));
            }

            // refresh the context of all data to match the authoritative data
            // object in the ProductConfig so that all UgcManager methods 
            // get the updated data when they are called. 
            // Also: datarefs.xml is assumed to have only one dataRef per data. 
            //       Otherwise in case of two dataRefs for a data with different
            //       runtimeChanges or different forceProdGroups or forceLoad 
            //       the data instances for the two dataRefs will differ.

            foreach (DataRef dataRef in dataRefs) {
                cfg.LoadData(dataRef, dal);
                dataDic[dataRef.Name] = dataRef.Data;
            }

            return dataDic;
        }

        /// <summary>
        /// Collects each node's InnerText in document order; an empty node list gives an empty
        /// list.
        /// </summary>
        private List<string> ListifyNodeList(XmlNodeList nodes) {
            List<string> lst = new List<string>();
            foreach (XmlNode node in nodes) {
                lst.Add(node.InnerText);
            }
            return lst;
        }

        /// <summary>
        /// Takes either capitalization of the element names, and a missing element becomes an empty
        /// string, so a result without Movie falls through to its Theme in DeriveTheme.
        /// </summary>
        public RuleResult ParseRuleResult(XmlNode resultNode) {
            XmlNode lit = resultNode.SelectSingleNode("Theme | theme");
            XmlNode movie = resultNode.SelectSingleNode("Movie | movie");

            return new RuleResult { Theme = lit == null ? string.Empty : lit.InnerText,
                Movie = movie == null ? string.Empty : movie.InnerText };
        }

        /// <summary>
        /// The theme file is validated against ThemeFile.xsd as it loads.
        /// </summary>
        private XmlDocument LoadThemeFiles(string fname)
        {
            XmlDocument xmlContent = SETools.LoadXmlDocument(fname, Path.Combine(Config.XmlSchemaRoot, "ThemeFile.xsd"));
            return xmlContent;
        }

        /// <summary>
        /// Settings of one theme Window, filled by GetProductGroupInfoList and used by
        /// GetPlaylistList to build that window.
        /// </summary>
        private class ProductGroupInfo {
            private List<string> productGroups = new List<string>();
            private List<string> displayBuckets = new List<string>();
            private List<string> displayIcons = new List<string>();
            private string id;
            private bool repeat;
            private bool reloadAndRepeat;
            private string transition;
            private string scrollWindow;

            public List<string> ProductGroups {
                get { return productGroups; }
                set { productGroups = value; }
            }

            public List<string> DisplayBuckets {
                get { return displayBuckets; }
                set { displayBuckets = value; }
            }

            public List<string> DisplayIcons {
                get { return displayIcons; }
                set { displayIcons = value; }
            }

            public string Id {
                get { return id; }
                set { id = value; }
            }

            public bool Repeat {
                get { return repeat; }
                set { repeat = value; }
            }

            public bool ReloadAndRepeat {
                get { return reloadAndRepeat; }
                set { reloadAndRepeat = value; }
            }

            public string Transition {
                get { return transition; }
                set { transition = value; }
            }

            public string ScrollWindow {
                get { return scrollWindow; }
                set { scrollWindow = value; }
            }

            public override string ToString() {
                return "ProductGroupInfo(Id:"+id.ToString()+
                    ", repeat:"+repeat.ToString()+
                    ", reloadAndRepeat:"+reloadAndRepeat.ToString()+
                    ", transition:"+(transition==null?"null":transition.ToString())+
                    ", scrollWindow:"+(scrollWindow==null?"null":scrollWindow.ToString());
            }
        }
    }

    /// <summary>
    /// Outcome of a flavor ruleset or of a flavor's theme attribute; in DeriveTheme a non-empty
    /// Movie takes priority over Theme.
    /// </summary>
    public class RuleResult {
        public string Theme;
        public string Movie;

        public override string ToString() {
            return "RuleResult(Theme:" + (Theme ?? "null") +
            ", Movie:" + (Movie ?? "null") + ")";
        }
    }
}
