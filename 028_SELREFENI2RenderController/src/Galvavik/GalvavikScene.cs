/*
 * Builds and plays one scene in the engine. Load must run before Schedule or Update. It reads the
 * layout, loads the scene to obtain the engine handle, then uses that handle for the directors,
 * data references, audio clips, scroller node lookups and playlist scrollers, in that order.
 * Schedule turns the built directors, audio and playlist scrollers into timed commands; audio is
 * always timed against the first director. Update replaces scroller items from a newer copy of the
 * same scene. Unload and Reset clear everything Load built, so Load can run again on the same
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.I2.RenderController.Galvavik.DataRef;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using SELREFEN.Util;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// A scene of a playlist window in the engine. Load reads the scene's exported
    /// &lt;scene&gt;_SceneLayout.xml (beside the scene under the Galvavik scene root), loads the
    /// scene in the engine, sends its data and builds the directors, audio, scrollers and playlist
    /// scrollers the layout names; Schedule gives the timed commands that play it.
    /// </summary>
    public class GalvavikScene : Scene
    {
        private string displayName;
        private string displayBucket;
        private string displayIcon;
        private bool hideInTransition;
        private string galvavikPath;
        private long extraDelayFrames;
        /// <summary>
        /// Filled by Load in the layout's Timeline order; the first entry is the director that
        /// audio is resolved and scheduled against.
        /// </summary>
        private List<GalvavikDirector> directors = new List<GalvavikDirector>();
        private List<GalvavikI2Audio> audio = new List<GalvavikI2Audio>();
        /// <summary>
        /// Keyed by track number; GetAudioTrack adds one entry per track on first use, so every
        /// clip on a track shares one director.
        /// </summary>
        private Dictionary<int, GalvavikAudioTrack> audioTracks = new Dictionary<int, GalvavikAudioTrack>();
        private List<GalvavikScroller> scrollers = new List<GalvavikScroller>();
        /// <summary>
        /// Holds only the playlist scrollers that have a matching scroller data reference; these
        /// are the ones Schedule plays.
        /// </summary>
        private List<GalvavikPlaylistScroller> playlistScrollers = new List<GalvavikPlaylistScroller>();
        private List<object> controllers = new List<object>();

        public GalvavikScene(string displayName, string displayBucket, string displayIcon, string id, string path, bool hideInTransition)
            : base(id, path)
        {
            this.displayName = displayName;
            this.displayBucket = displayBucket;
            this.displayIcon = displayIcon;
            this.hideInTransition = hideInTransition;
        }

        /// <summary>
        /// Copies the definition of a scene that is not loaded yet; the cloned data references are
        /// given to the copy.
        /// </summary>
        protected GalvavikScene(GalvavikScene s)
            : base(s)
        {
            this.displayName = s.displayName;
            this.displayBucket = s.displayBucket;
            this.displayIcon = s.displayIcon;
            this.hideInTransition = s.hideInTransition;
            // DataReferences here are the copy's own references, so each now points back to the
            // copy and not to s.
            foreach (DataReference r in DataReferences)
            {
                r.ParentScene = this;
            }
        }

        public override object Clone()
        {
            return new GalvavikScene(this);
        }

        public string DisplayName { get { return displayName; } }
        public string DisplayBucket { get { return displayBucket; } }
        public string DisplayIcon { get { return displayIcon; } }
        public bool HideInTransition { get { return hideInTransition; } }

        /// <summary>
        /// The engine's handle of the loaded scene, e.g. "SCENE*#12".
        /// </summary>
        public string GalvavikPath { get { return galvavikPath; } }

        public string GalvavikShortName
        {
            // For example, "Weather/Local/Today" gives "Today"; a path with no separator is
            // returned whole, because LastIndexOfAny gives -1.
            get { return ScenePath.Substring(ScenePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1); }
        }

        public long ExtraDelayFrames
        {
            get { return extraDelayFrames; }
            set { extraDelayFrames = value; }
        }

        /// <summary>
        /// The scene's duration in frames, from its window's scene sequence.
        /// </summary>
        public long Duration
        {
            // Read from the window's map on every call, so it follows any change the window makes
            // to its sequence.
            get { return ParentWindow.SceneDurationMap[Id]; }
        }

        /// <summary>
        /// The director of an audio track: a director of its own, added to the scene on first use,
        /// whose clip, volume and balance channels take the clips' keyframes.
        /// </summary>
        public GalvavikAudioTrack GetAudioTrack(int track)
        {
            GalvavikAudioTrack audioTrack;
            if (!audioTracks.TryGetValue(track, out audioTrack))
            {
                audioTrack = new GalvavikAudioTrack(track);
                audioTrack.Director = GalvavikDirector.CopyToScene(null, this, "I2Audio" + track);
                // The channel paths begin with galvavikPath, so a track must be requested after
                // Load has set it.
                string actor = string.Format("{0}*STAGE*DIRECTOR*{1}*ACTOR*AUDIO*CHANNEL", galvavikPath, audioTrack.Director.Name);
                audioTrack.ClipChannel = actor + "*CLIP";
                audioTrack.VolumeChannel = actor + "*VOLUME";
                audioTrack.BalanceChannel = actor + "*BALANCE";
                audioTracks[track] = audioTrack;
            }
            return audioTrack;
        }

        public void Load()
        {
            GalvavikConnection connection = GalvavikConnection.Instance();
            XmlDocument layoutDoc = new XmlDocument();
            // A ScenePath of "Weather/Today" reads "Weather/Today_SceneLayout.xml" under the scene
            // root.
            layoutDoc.Load(Path.Combine(Config.GalvavikSceneRoot, ScenePath + "_SceneLayout.xml"));
            XmlElement layout = layoutDoc.DocumentElement;

            // The engine answers the LOAD with the scene's handle, such as "#12", giving
            // "SCENE*#12". Everything below needs this handle.
            galvavikPath = "SCENE*" + connection.SendGenericCmd(string.Format("SCENE*{0} LOAD", ScenePath), ConnectionSessionId);

            foreach (XmlElement e in layout.SelectNodes("Timeline"))
            {
                // GetAttribute returns "" for a missing attribute and Convert.ToInt64("") throws,
                // so every Timeline must carry duration and start, and every Event must carry time
                // and duration.
                GalvavikDirector director = new GalvavikDirector(e.GetAttribute("name"), Convert.ToInt64(e.GetAttribute("duration")), Convert.ToInt64(e.GetAttribute("start")), this);
                foreach (XmlElement c in e.SelectNodes("Event"))
                    director.CreateEvent(c.GetAttribute("name"), c.GetAttribute("type"), Convert.ToInt64(c.GetAttribute("time")), Convert.ToInt64(c.GetAttribute("duration")));
                foreach (XmlElement c in e.SelectNodes("Animation"))
                    director.CreateAnimation(c.GetAttribute("path"));
                // A clip's channel is read from its Track element, two levels up (Clip, then
                // Clips, then Track).
                foreach (XmlElement c in e.SelectNodes("Track/Clips/Clip"))
                    director.CreateClip(Convert.ToInt32(((XmlElement)c.ParentNode.ParentNode).GetAttribute("channel")), Convert.ToInt64(c.GetAttribute("time")),
                        Convert.ToSingle(c.GetAttribute("clipStart")), Convert.ToSingle(c.GetAttribute("clipEnd")), c.InnerText);
                directors.Add(director);
            }

            // The foreach casts each reference, so every data reference of a scene must be a
            // GalvavikDataReference; each receives the engine handle before it sends its data.
            foreach (GalvavikDataReference r in DataReferences)
            {
                r.GalvavikScenePath = galvavikPath;
                r.ExecuteLoadCommands(ParentWindow.ParentPlaylist);
            }

            // For each track, this holds where the previous clip left off, so the next clip on the
            // same track follows it; TryGetValue gives 0 for a track not seen yet.
            Dictionary<int, double> trackOffsets = new Dictionary<int, double>();
            foreach (XmlElement e in layout.SelectNodes("Audio/Audio"))
            {
                int track = Convert.ToInt32(e.GetAttribute("track"));
                GalvavikI2Audio a = new GalvavikI2Audio(e.GetAttribute("path"), Convert.ToDouble(e.GetAttribute("level")), Convert.ToDouble(e.GetAttribute("balance")),
                    Convert.ToInt32(e.GetAttribute("startFrame")), Convert.ToInt32(e.GetAttribute("endFrame")), track, Convert.ToDouble(e.GetAttribute("mix")),
                    Convert.ToBoolean(e.GetAttribute("truncate")), Convert.ToInt32(e.GetAttribute("mode")), this);
                GalvavikDataReference dataReference = GetDataReference(e.GetAttribute("refName")) as GalvavikDataReference;
                // Audio with no matching data reference, or a scene with no timeline, is still
                // kept but no clip is loaded for it.
                if (dataReference != null && directors.Count > 0)
                {
                    double offset;
                    trackOffsets.TryGetValue(track, out offset);
                    a.ResolveAudioClip(directors[0], Duration, dataReference);
                    offset = a.LoadAudioClip(offset);
                    // Only a positive result is stored, so a zero or negative result leaves the
                    // track's earlier offset in place.
                    if (offset > 0) trackOffsets[track] = offset;
                }
                audio.Add(a);
            }

            foreach (XmlElement e in layout.SelectNodes("Scrollers/Scroller"))
            {
                GalvavikScroller s = new GalvavikScroller(e.GetAttribute("name"), e.GetAttribute("type"), e.GetAttribute("key"), e.GetAttribute("linkedObject"),
                    e.GetAttribute("ttsAudioDirector"), e.GetAttribute("ttsAudioPath"), e.GetAttribute("mode") == "Single", this);
                // Asks the engine for the node of the scroller's container; an answer such as
                // "#34" is stored as "34".
                s.GalvavikNodeId = connection.SendGenericCmd(string.Format("{0}*TREE*{1}*GEOM GET", galvavikPath, s.RefContainer), ConnectionSessionId).TrimStart('#');
                // Integer division of the frame count: for example, 905 frames give 30.
                s.Duration = Duration / 30;
                // The first audio whose path equals the scroller's TTS path, or null when none
                // matches.
                s.TTSAudio = audio.Find(a => a.Path == s.TTSAudioPath);
                scrollers.Add(s);
            }
            // Items are attached only after every scroller exists, and before any scroller sends
            // its load commands, which need them.
            AddScrollerElements(this);
            foreach (GalvavikScroller s in scrollers)
            {
                s.ExecuteLoadCommands();
            }

            foreach (XmlElement e in layout.SelectNodes("PlaylistScrollers/PlaylistScroller"))
            {
                // Any value other than "image" or "progressbar", including a missing attribute,
                // becomes TEXT.
                string scrollType = e.GetAttribute("scrollType");
                // A timeline name that matches no director passes null.
                GalvavikPlaylistScroller ps = new GalvavikPlaylistScroller(this, e.GetAttribute("path"), directors.Find(d => d.Name == e.GetAttribute("timeline")),
                    e.GetAttribute("dataTable"), Convert.ToInt32(e.GetAttribute("offset")),
                    scrollType == "image" ? GalvavikPlaylistScroller.PLAYLIST_SCROLLER_TYPE.IMAGE : scrollType == "progressbar" ? GalvavikPlaylistScroller.PLAYLIST_SCROLLER_TYPE.PROGRESS_BAR : GalvavikPlaylistScroller.PLAYLIST_SCROLLER_TYPE.TEXT,
                    Convert.ToInt32(e.GetAttribute("delay")), Convert.ToInt32(e.GetAttribute("delayOffset")), Convert.ToInt32(e.GetAttribute("leadOutDelay")),
                    Convert.ToInt32(e.GetAttribute("leadOutDelayOffset")), Convert.ToInt32(e.GetAttribute("delayVisibilityFrames")), Convert.ToInt32(e.GetAttribute("initialTransitionFrames")),
                    Convert.ToInt32(e.GetAttribute("finalTruncatedFrames")), Convert.ToInt32(e.GetAttribute("repeatedItemCount")));
                foreach (XmlElement c in e.SelectNodes("Container"))
                    ps.CreateContainer(c.GetAttribute("path"), Convert.ToInt32(c.GetAttribute("offset")));

                // The scroller lists the scenes of the window its window names as scrollWindow,
                // or of its own window.
                GalvavikPlaylistScrollerRef psRef = DataReferences.OfType<GalvavikPlaylistScrollerRef>().FirstOrDefault(r => r.RefContainer == ps.Path);
                // A playlist scroller with no scroller reference for its path is built but not
                // kept, so it is never scheduled.
                if (psRef != null)
                {
                    // The cast throws if the named window is not a GalvavikWindow.
                    GalvavikWindow scrollWindow = (GalvavikWindow)(ParentWindow.ParentPlaylist.GetWindow(ParentWindow.ScrollWindow) ?? ParentWindow);
                    ps.UpdatePlaylist(scrollWindow, psRef.DataTable["scroll"]);
                    ps.ExamineSceneBeforeScheduling(scrollWindow, new DateTimeFrames());
                    playlistScrollers.Add(ps);
                }
            }

            foreach (XmlElement e in layout.SelectNodes("MinMaxControllers/MinMaxController"))
            {
                string type = e.GetAttribute("type");
                // Any type string other than "fixed max" or "fixed min" gives FullRange.
                controllers.Add(new GalvavikMinMaxController(e.GetAttribute("path"), e.GetAttribute("fieldName"), Convert.ToInt32(e.GetAttribute("sequenceGroup")),
                    type == "fixed max" ? GalvavikMinMaxController.GalvavikMinMaxControllerType.FixedMax : type == "fixed min" ? GalvavikMinMaxController.GalvavikMinMaxControllerType.FixedMin : GalvavikMinMaxController.GalvavikMinMaxControllerType.FullRange,
                    Convert.ToSingle(e.GetAttribute("dataRange"))));
            }
            foreach (XmlElement e in layout.SelectNodes("DataWriters/DataWriter"))
                controllers.Add(new GalvavikDataWriter(e.GetAttribute("path"), e.GetAttribute("sourceDataType"), e.GetAttribute("sourceDataField"), e.GetAttribute("targetDataType"), e.GetAttribute("targetDataField")));
            foreach (XmlElement e in layout.SelectNodes("ScenePreload/ScenePreload"))
                controllers.Add(new GalvavikScenePreload(Convert.ToBoolean(e.GetAttribute("useStartTime"))));
            foreach (XmlElement e in layout.SelectNodes("PausePointControllers/PausePointController"))
                controllers.Add(new GalvavikPausePointController(e.GetAttribute("path"), e.GetAttribute("fieldName"), e.GetAttribute("name"), Convert.ToInt32(e.GetAttribute("totalDurationOffset"))));
            foreach (XmlElement e in layout.SelectNodes("DesignAutoLayouts/DesignAutoLayout"))
                controllers.Add(new GalvavikI2AutoLayout(e.GetAttribute("path"), Convert.ToInt32(e.GetAttribute("layoutFrame"))));

            // This is reached only when every step succeeded; if a step throws, the engine scene
            // may already be loaded while isLoaded stays false, and Unload then releases it.
            isLoaded = true;
        }

        /// <summary>
        /// The commands that put the scene on its window's layer at startTime and play its
        /// directors, pause points, audio and playlist scrollers.
        /// </summary>
        public List<GalvavikTimedCommand> Schedule(DateTimeFrames startTime)
        {
            // Every command of this scene starts with this time token, so all of them take effect
            // at the scene's start.
            string time = "T" + startTime.Time;
            List<GalvavikTimedCommand> cmds = new List<GalvavikTimedCommand>();
            // The first command puts the scene's handle on the renderer named by the window's Id.
            cmds.Add(new GalvavikTimedCommand(startTime, string.Format("{0} RENDERER*{1}*OBJECT SET {2}", time, ParentWindow.Id, galvavikPath)));
            foreach (GalvavikDirector d in directors)
            {
                GalvavikTimedCommand stopPoint;
                // Each director is reset and then continued at the same instant, followed by its
                // own event commands.
                cmds.Add(new GalvavikTimedCommand(startTime, d.Reset(time)));
                cmds.Add(new GalvavikTimedCommand(startTime, d.Continue(time)));
                cmds.AddRange(d.ScheduleEvents(startTime, Duration, out stopPoint));
            }
            foreach (GalvavikI2Audio a in audio)
                cmds.AddRange(a.SchedulePlayback(startTime, directors[0], Duration));
            foreach (GalvavikPlaylistScroller ps in playlistScrollers)
                cmds.AddRange(ps.ScheduleCommands(startTime));
            return cmds;
        }

        /// <summary>
        /// Takes the scroller items of an updated copy of this scene: their rows go to the data
        /// pool and the scrollers replace their content now or after the current scroll.
        /// </summary>
        public void Update(GalvavikScene newer, bool immediateReplace)
        {
            // Only the table rows of the newer copy go to the data pool; its other references are
            // not sent.
            foreach (GalvavikDataTable r in newer.DataReferences.OfType<GalvavikDataTable>())
                r.ExecuteLoadCommands();
            // The newer copy supplies the items, while the scrollers themselves remain this
            // scene's loaded ones.
            AddScrollerElements(newer);
            foreach (GalvavikScroller s in scrollers)
                s.Update(immediateReplace);
        }

        public void Unload()
        {
            // A null handle means the scene was never loaded or is already reset, so nothing goes
            // to the engine; Reset runs in either case.
            if (galvavikPath != null)
                GalvavikConnection.Instance().SendGenericCmd(galvavikPath + " UNLOAD", ConnectionSessionId);
            Reset();
        }

        public void Reset()
        {
            // Clears only local state; the engine scene stays loaded unless Unload sent UNLOAD
            // first.
            isLoaded = false;
            galvavikPath = null;
            directors.Clear();
            audio.Clear();
            audioTracks.Clear();
            scrollers.Clear();
            playlistScrollers.Clear();
            controllers.Clear();
        }

        /// <summary>
        /// A scroller's items are the templated references whose template destination is the
        /// scroller's container.
        /// </summary>
        private void AddScrollerElements(GalvavikScene from)
        {
            foreach (GalvavikScroller s in scrollers)
            {
                // Each scroller's list is cleared before refilling, so repeated calls replace
                // items instead of adding duplicates.
                s.ClearDataElementList();
                foreach (GalvavikDataReference r in from.DataReferences)
                {
                    // Matches by plain string equality between the template destination and the
                    // scroller's container path.
                    if (r.IsTemplate && r.TemplateDestination == s.RefContainer)
                        s.AddDataElement(r);
                }
            }
        }
    }
}
