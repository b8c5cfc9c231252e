/*
 * Builds the list of items that one playlist scroller shows and turns it into timed commands for
 * one or more image generator trees that share a single director. UpdatePlaylist walks the
 * window's scene sequence and merges neighbouring scenes that show the same text or icon into one
 * item. ExamineSceneBeforeScheduling then marks frames hidden at the start and end of the scene,
 * sets the scene's extra delay, and sends the visible items to the data table. ScheduleCommands
 * runs last and reads the items, the playlist, the scene delay and the hidden outro frame count
 * left by the earlier calls. Clone gives a copy its own director, containers and items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// Represents a playlist scroller, and supports the use of one control point (director) across
    /// multiple scroller trees.
    /// </summary>
    class GalvavikPlaylistScroller : ICloneable
    {
        /// <summary>
        /// TEXT and PROGRESS_BAR items take their names from the scroll mode passed to
        /// UpdatePlaylist, and IMAGE items take the scene icon. PROGRESS_BAR is also scheduled by
        /// its own branch in ScheduleCommands.
        /// </summary>
        public enum PLAYLIST_SCROLLER_TYPE
        {
            TEXT = 0,
            IMAGE,
            PROGRESS_BAR
        }

        /// <summary>
        /// Tracks the trees that contain this playist scroller and corresponding offsets within the playlist.
        /// </summary>
        class GalvavikPlaylistScrollerContainer : ICloneable
        {
            /// <summary>
            /// The path names the tree that gets the item-selection commands. The offset is added
            /// to the item index before it is wrapped, so two trees can show different items at the
            /// same moment.
            /// </summary>
            private string path;
            private int offset;

            public GalvavikPlaylistScrollerContainer(string path, int offset)
            {
                this.path = path;
                this.offset = offset;
            }

            public object Clone()
            {
                return this.MemberwiseClone();
            }

            public string Path
            {
                get { return this.path; }
            }

            public int Offset
            {
                get { return this.offset; }
            }
        }

        /// <summary>
        /// Identifies a single item in a playlist scroller.
        /// </summary>
        class GalvavikPlaylistItem : ICloneable
        {
            /// <summary>
            /// Intro and outro frames are readonly, so CalculateIntroAndOutroDurations replaces
            /// items with new instances instead of changing them.
            /// </summary>
            private string name;
            private uint duration;
            private readonly uint introFrames;
            private readonly uint outroFrames;

            /// <summary>
            /// If the requested intro and outro frames do not fit in the duration, both stay zero
            /// and only a warning is logged. For example, duration 100 with 30 intro and 80 outro
            /// frames needs 110 frames, so the item keeps 0 and 0.
            /// </summary>
            public GalvavikPlaylistItem(string name, uint duration, uint introFrames = 0, uint outroFrames = 0)
            {
                this.name = name;
                this.duration = duration;
                this.introFrames = 0;
                this.outroFrames = 0;

                // Widening to ulong keeps the sum from wrapping around, as it could in uint
                // arithmetic when both values are near the uint maximum.
                if ((ulong)introFrames + outroFrames > duration)
                {
                    Log.Warning("Invalid value for intro/outro frames was specified: {0} intro frames, {1} outro frames, {2} total frames",
                      introFrames, outroFrames, duration);
                    return;
                }
                // Once the check has passed, these clamps keep intro plus outro no greater than
                // the duration, so the subtraction in VisibleDuration cannot wrap.
                this.introFrames = Math.Min(duration, introFrames);
                this.outroFrames = Math.Min(duration - this.introFrames, outroFrames);
            }

            public object Clone()
            {
                return this.MemberwiseClone();
            }

            public string Name
            {
                get { return this.name; }
            }

            public uint Duration
            {
                get { return this.duration; }
            }

            public uint IntroFrames
            {
                get { return this.introFrames; }
            }

            public uint OutroFrames
            {
                get { return this.outroFrames; }
            }

            /// <summary>
            ///  The duration minus the intro and outro frames
            /// </summary>
            public uint VisibleDuration
            {
                // For example, a duration of 300 with 100 intro and 50 outro frames gives 150
                // visible frames.
                get { return this.duration - (this.introFrames + this.outroFrames); }
            }

            public override string ToString()
            {
                return string.Format("{0} duration={1}, intro={2}, outro={3}",
                    this.name, this.duration, this.introFrames, this.outroFrames);
            }
        }

        private GalvavikScene scene;
        private string path;
        private Playlist playlist;
        private GalvavikDirector director;
        private string dataTable;
        /// <summary>
        /// Added to each item's duration to move the end-of-item commands. It can be negative, and
        /// the result is floored at zero.
        /// </summary>
        private int playOffset;
        /// <summary>
        /// One entry per tree that instances this scroller. The PROGRESS_BAR branch addresses only
        /// the first entry.
        /// </summary>
        private List<GalvavikPlaylistScrollerContainer> containers;
        private List<GalvavikPlaylistItem> items;
        private PLAYLIST_SCROLLER_TYPE type;
        /// <summary>
        /// The product counts are numbers of scenes taken from the start or end of the window's
        /// scene sequence. The frame counts are extra frames added on top of those scenes.
        /// </summary>
        private int introProducts, introFrames, outroProducts, outroFrames, delayVisibilityFrames;
        /// <summary>
        /// initialTransitionFrames is subtracted from the hidden intro time when the scene delay is
        /// set. finalTruncatedFrames is added to the hidden outro time, but only when that time is
        /// already positive.
        /// </summary>
        private long initialTransitionFrames, finalTruncatedFrames;
        private int repeatedItemCount;

        public GalvavikPlaylistScroller(GalvavikScene scene, string path, GalvavikDirector director, string dataTable, int playOffset, PLAYLIST_SCROLLER_TYPE type)
          : this(scene, path, director, dataTable, playOffset, type, 0, 0, 0, 0, 0, 0, 0, 0)
        {
        }

        /// <summary>
        /// Both stay at -1 until CalculateIntroAndOutroDurations runs. While finalHiddenFrames is
        /// -1, ScheduleCommands adds no hide command.
        /// </summary>
        long initialHiddenFrames = -1, finalHiddenFrames = -1;

        public GalvavikPlaylistScroller(GalvavikScene scene, string path, GalvavikDirector director, string dataTable, int playOffset, PLAYLIST_SCROLLER_TYPE type, int introProducts, int introFrames, int outroProducts, int outroFrames, int delayVisibilityFrames, int initialTransitionFrames, int finalTruncatedFrames, int repeatedItemCount)
        {
            this.scene = scene;
            this.path = path;
            this.playlist = null;
            this.director = director;
            this.dataTable = dataTable;
            this.playOffset = playOffset;
            this.containers = new List<GalvavikPlaylistScrollerContainer>();
            this.items = new List<GalvavikPlaylistItem>();
            this.type = type;
            this.introProducts = introProducts;
            this.introFrames = introFrames;
            this.outroProducts = outroProducts;
            this.outroFrames = outroFrames;
            this.delayVisibilityFrames = delayVisibilityFrames;
            this.initialTransitionFrames = initialTransitionFrames;
            this.finalTruncatedFrames = finalTruncatedFrames;
            this.repeatedItemCount = repeatedItemCount;

            // A repeated item count clears only the four intro and outro settings. The delay,
            // transition and truncation values are kept as given.
            if (this.repeatedItemCount > 0)
            {
                if (this.introProducts != 0 || this.introFrames != 0 || this.outroProducts != 0 || this.outroFrames != 0)
                {
                    Log.Info("For a scroller with a non-zero repeated item count, the intro and outro products/frames are ignored.");
                    this.introProducts = this.introFrames = this.outroProducts = this.outroFrames = 0;
                }
            }
        }

        /// <summary>
        /// Calls to this method are removed in builds without the DEBUG symbol. Each non-blank line
        /// that does not start with '#' is read as key=value, with keys and values compared in
        /// lower case. A key such as "text.introframes" applies only to a scroller whose type name
        /// matches the part before the dot. Keys that are not recognised are ignored.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void OverrideSettings()
        {
            try
            {
                string file = @"C:\Program Files\SELREFEN\I2\Config\PlaylistScrollers.txt";
                if (File.Exists(file))
                {
                    string[] settings = File.ReadAllLines(file);
                    foreach (string line in settings)
                    {
                        string clean = string.IsNullOrWhiteSpace(line) ? string.Empty : line.Trim();
                        if (clean.Length == 0 || clean[0] == '#')
                            continue;

                        int pos = clean.IndexOf('=');
                        if (pos >= 0)
                        {
                            // A line whose '=' comes first produces an empty key, which matches no
                            // case and is skipped.
                            string key = clean.Substring(0, pos).Trim().ToLower();
                            int dotPos = key.IndexOf(".");
                            if (dotPos >= 0)
                            {
                                string section = key.Substring(0, dotPos).Trim().ToLower();
                                if (section != this.type.ToString().ToLower())
                                    continue;
                                key = key.Substring(dotPos + 1).Trim();
                            }
                            string value = clean.Substring(pos + 1).Trim().ToLower();
                            Log.Debug("Overriding {0} = {1}", key, value);

                            switch (key)
                            {
                                case "introproducts":
                                    this.introProducts = int.Parse(value);
                                    break;
                                case "introframes":
                                    this.introFrames = int.Parse(value);
                                    break;
                                case "outroproducts":
                                    this.outroProducts = int.Parse(value);
                                    break;
                                case "outroframes":
                                    this.outroFrames = int.Parse(value);
                                    break;
                                case "delayvisibilityframes":
                                    this.delayVisibilityFrames = int.Parse(value);
                                    break;
                                case "initialtransitionframes":
                                    this.initialTransitionFrames = long.Parse(value);
                                    break;
                                case "finaltruncatedframes":
                                    this.finalTruncatedFrames = long.Parse(value);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a value that does not parse as a number, ends the
                // processing of every remaining line. Settings already applied are kept.
                Log.Debug("Exception while processing override file: " + e.Message);
            }
        }

        /// <summary>
        /// The scene and playlist references are still shared with the original. ParentScene lets a
        /// copy be pointed at a different scene.
        /// </summary>
        public object Clone()
        {
            GalvavikPlaylistScroller copy = (GalvavikPlaylistScroller)this.MemberwiseClone();

            copy.director = (GalvavikDirector)this.director.Clone();
            copy.containers = new List<GalvavikPlaylistScrollerContainer>();
            copy.items = new List<GalvavikPlaylistItem>();

            foreach (GalvavikPlaylistScrollerContainer container in this.containers)
                copy.containers.Add((GalvavikPlaylistScrollerContainer)container.Clone());

            foreach (GalvavikPlaylistItem item in this.items)
                copy.items.Add((GalvavikPlaylistItem)item.Clone());

            return copy;
        }

        public string Path { get { return this.path; } }
        public GalvavikScene ParentScene { set { this.scene = value; } }

        /// <summary>
        /// Adds another container that instances this playlist scroller.
        /// </summary>
        /// <param name="path">Galvavik image generator tree containing this playlist scroller.</param>
        /// <param name="offset">Zero-based offset within the parent playlist corresponding to the first item of this scroller in the target tree.</param>
        public void CreateContainer(string path, int offset)
        {
            // The offset is later added to the zero-based item index before the modulo in
            // ScheduleCommands.
            this.containers.Add(new GalvavikPlaylistScrollerContainer(path, offset));
        }

        /// <summary>
        /// Examines the playlist to determine the set items that this playlist scroller will display.  
        /// Consecutive scenes that show the same item are merged into a single playlist item.
        /// </summary>
        /// <param name="playlistWindow">Window that's not null if this playlist scroller is embedded in a scene.</param>
        /// <param name="scroll">Text scroll mode.</param>
        public void UpdatePlaylist(Window playlistWindow, string scroll)
        {
            // The playlist is read from the scene's parent window even when playlistWindow is
            // null. In that case the item list is simply left empty.
            this.items.Clear();
            // ScheduleCommands depends on this assignment and returns no commands while the
            // playlist is null. UpdateDataTable also reads its Id.
            this.playlist = scene.ParentWindow.ParentPlaylist;
            scroll = scroll.ToLower();

            string lastItem = null;
            uint lastDuration = 0;

            if (playlistWindow != null)
            {
                foreach (SceneRef sceneRef in playlistWindow.SceneSequence)
                {
                    GalvavikScene embeddedScene = (GalvavikScene)playlistWindow.GetScene(sceneRef.Id);

                    string sceneItem = string.Empty;

                    // An unknown scroll mode gives every scene an empty name. All scenes then
                    // merge into one item that lasts the whole sequence.
                    if (this.type == PLAYLIST_SCROLLER_TYPE.TEXT || this.type == PLAYLIST_SCROLLER_TYPE.PROGRESS_BAR)
                    {
                        switch (scroll)
                        {
                            case "displayproduct": // supports old Scroll values as well
                            case "displayname":
                            case "name":
                                sceneItem = embeddedScene.DisplayName;
                                break;
                            case "displaybucket":
                            case "bucketname":
                            case "bucket":
                                sceneItem = embeddedScene.DisplayBucket;
                                break;
                            default:
                                sceneItem = string.Empty;
                                break;
                        }
                    }
                    else if (this.type == PLAYLIST_SCROLLER_TYPE.IMAGE)
                    {
                        sceneItem = embeddedScene.DisplayIcon;
                    }

                    // Merging is by equal string value. For example, scenes A(100), A(200), B(50)
                    // become items A with 300 frames and B with 50.
                    if (sceneItem == lastItem)
                    {
                        lastDuration += (uint)sceneRef.Duration;
                    }
                    else
                    {
                        if (lastItem != null)
                        {
                            this.items.Add(new GalvavikPlaylistItem(lastItem, lastDuration));
                        }

                        lastItem = sceneItem;
                        lastDuration = (uint)sceneRef.Duration;
                    }
                }

                // Flushes the last run, which the loop only adds when a different name follows it.
                if (lastItem != null)
                {
                    this.items.Add(new GalvavikPlaylistItem(lastItem, lastDuration));
                }
            }
        }
        /// <summary>
        /// Applies the intro/outro durations and sends the items to the data table.
        /// </summary>
        /// <param name="sceneStartTime"></param>
        internal void ExamineSceneBeforeScheduling(GalvavikWindow playlistWindow, DateTimeFrames sceneStartTime)
        {
            // These checks only log. Empty-named items are still kept and sent.
            for (int i = 0; i < this.items.Count; i++)
            {
                Log.Debug("GalvavikPlaylistScroller: {0} has GalvavikPlaylistItem[{1}] = {2}", this.type, i, this.items[i]);
                if (this.items[i].Name.Length == 0)
                {
                    Log.Warning("GalvavikPlaylistItem: Playlist item {0} has an empty name. This will cause problems with the display of the playlist scroller. The buckets should be refreshed in IBOSS.", i);
                }
            }

            // This must run before UpdateDataTable, because the durations written there are the
            // visible durations left after hiding.
            CalculateIntroAndOutroDurations(playlistWindow);

            if (this.introProducts > 0 || this.introFrames > 0 || this.outroProducts > 0 || this.outroFrames > 0)
            {
                for (int i = 0; i < this.items.Count; i++)
                {
                    Log.Debug("GalvavikPlaylistScroller: after intro/outro {0} has GalvavikPlaylistItem[{1}] = {2}", this.type, i, this.items[i]);
                }
            }


            UpdateDataTable();
        }
        /// <summary>
        /// Schedules the commands to be executed for this playlist scroller.
        /// </summary>
        public IEnumerable<GalvavikTimedCommand> ScheduleCommands(DateTimeFrames sceneStartTime)
        {
            // Starts earlier by the delay that CalculateIntroAndOutroDurations stored on the
            // scene, so hidden intro frames fall before the scene start time.
            DateTimeFrames now = sceneStartTime.AddFrames(-scene.ExtraDelayFrames);

            List<GalvavikTimedCommand> commands = new List<GalvavikTimedCommand>();

            if (playlist == null)
                return commands;

            Log.Debug("GalvavikPlaylistScroller: Scroller Type is {0}. Playlist items count is: {1}, playOffset is: {2}", this.type, items.Count, playOffset);

            // Progress bar items are selected by their one-based position and do not use container
            // offsets or the repeated item count. This branch needs at least one container
            // whenever there are items.
            if (this.type == PLAYLIST_SCROLLER_TYPE.PROGRESS_BAR)
            {
                int currentItem = 1;
                foreach (GalvavikPlaylistItem item in this.items)
                {
                    // The selection and director reset wait until the item's hidden intro frames
                    // have passed.
                    DateTimeFrames when = now.AddFrames(item.IntroFrames);

                    // Schedule an individual item at "when".
                    string cmd = string.Format("T{0} {1}*TREE*{2}*FUNCTION*ControlDPObject*input SET {3}_{4}",
                        when.Time, this.scene.GalvavikPath, this.containers[0].Path, this.playlist.Id, currentItem);
                    commands.Add(new GalvavikTimedCommand(when, cmd));

                    // Schedule the item view to move to "output" at "when".
                    cmd = director.Reset(string.Format("T{0}", when.Time));
                    commands.Add(new GalvavikTimedCommand(when, cmd));
                    cmd = director.Continue(string.Format("T{0}", when.Time));
                    commands.Add(new GalvavikTimedCommand(when, cmd));

                    // Schedule the start and end of the item's playback.
                    DateTimeFrames then = now;
                    DateTimeFrames thenEnd = then.AddFrames(item.Duration);
                    // Adding uint and int gives a long, so a negative offset works. For example,
                    // duration 300 with offset -10 gives 290.
                    long durationInMillis = Math.Max(item.Duration + this.playOffset, 0);
                    now = then.AddFrames((uint)durationInMillis);

                    Log.Debug("GalvavikPlaylistItem: PROGRESS BAR {0} for {1} frames ({2} to {3})", item.Name, durationInMillis, then, now);

                    // Move the time along.
                    now = thenEnd;
                    // The next item starts at the unshifted end of this one, so the offset does
                    // not accumulate from item to item.
                    ++currentItem;
                }
            }
            else
            {
                int currentItem = 0;
                foreach (GalvavikPlaylistItem item in this.items)
                {
                    // Only the first item gets a selection at its own start. Every later item is
                    // selected by the commands sent at the end of the item before it.
                    if (currentItem == 0)
                    {
                        foreach (GalvavikPlaylistScrollerContainer container in this.containers)
                        {
                            int itemNumber = 0;
                            // Numbers wrap around the item list until the index reaches the item
                            // count plus the repeated item count; after that they are 0, which
                            // selects the unnamed entry 0 in the data table. For example, with 3
                            // items, 1 repeat and offset 2, item indexes 0, 1 and 2 give 3, 1 and
                            // 0.
                            if (currentItem + container.Offset < items.Count + this.repeatedItemCount)
                                itemNumber = ((currentItem + container.Offset) % items.Count) + 1;

                            // Schedule an individual item at "when".
                            string cmd = string.Format("T{0} {1}*TREE*{2}*FUNCTION*ControlDPObject*input SET {3}_{4}",
                                now.Time, this.scene.GalvavikPath, container.Path, this.playlist.Id, itemNumber);
                            commands.Add(new GalvavikTimedCommand(now, cmd));
                        }
                    }
                    // Schedule the start and end of the item's playback.
                    DateTimeFrames then = now;
                    DateTimeFrames thenEnd = then.AddFrames(item.Duration);
                    // For example, an item of 300 frames with offset -10 has its end commands at
                    // 290 frames, while the next item is still timed from 300.
                    long durationInMillis = Math.Max(item.Duration + this.playOffset, 0);
                    now = then.AddFrames((uint)durationInMillis);

                    Log.Debug("GalvavikPlaylistItem: {0} for {1} frames ({2} to {3})", item.Name, durationInMillis, then, now);

                    // Uses the same item index as the selection at the start, since the index is
                    // only increased at the end of the loop.
                    foreach (GalvavikPlaylistScrollerContainer container in this.containers)
                    {
                        int itemNumber = 0;
                        if (currentItem + container.Offset < items.Count + this.repeatedItemCount)
                            itemNumber = ((currentItem + container.Offset) % items.Count) + 1;

                        // Schedule an individual item at "when".
                        string cmd = string.Format("T{0} {1}*TREE*{2}*FUNCTION*ControlDPObject*input SET {3}_{4}",
                            now.Time, this.scene.GalvavikPath, container.Path, this.playlist.Id, itemNumber);
                        commands.Add(new GalvavikTimedCommand(now, cmd));
                    }
                    // Schedule the item view to move to "output" at "now".
                    // If item.Duration is 0, then there should only be 1 playlist scroller item for this scroller
                    string sectionCommand = director.PlaybackSection(string.Format("T{0}", now.Time), "Start", "End");
                    commands.Add(new GalvavikTimedCommand(now, sectionCommand));

                    // Move the time along.
                    now = thenEnd;
                    ++currentItem;
                }
                // With no items, each tree is pointed at the empty entry 0 at the start time.
                if (items.Count == 0)
                {
                    foreach (GalvavikPlaylistScrollerContainer container in this.containers)
                    {
                        int itemNumber = 0;
                        string cmd = string.Format("T{0} {1}*TREE*{2}*FUNCTION*ControlDPObject*input SET {3}_{4}",
                                            now.Time, this.scene.GalvavikPath, container.Path, this.playlist.Id, itemNumber);
                        commands.Add(new GalvavikTimedCommand(now, cmd));
                    }

                }
            }

            // At this point now is the end of the last item, so the scroller is hidden that many
            // outro frames before the end.
            if (finalHiddenFrames > 0)
            {
                commands.Add(MakeHideCommand(now, -finalHiddenFrames));
            }

            return commands;
        }

        /// <summary>
        /// Send the items <name,shownFrames> to the Galvavik dataTable.
        /// </summary>
        void UpdateDataTable()
        {
            // All entries go out in one command. Only the first line carries the data device
            // prefix, because later format strings start at argument 1. Entry 0 has no name and no
            // duration.
            StringBuilder command = new StringBuilder();
            command.Append(string.Format("{0}*PARAMETER*Data SET {1}[{2}_{3}] = {4}",
                    GalvavikConnection.Instance().DataDevice, this.dataTable, this.playlist.Id, "0", "{{"));
            command.Append("value = \"\"\"\";");
            command.AppendLine("}};");

            int itemIndex = 1;
            foreach (GalvavikPlaylistItem item in this.items)
            {
                // Entry numbers begin at 1 and follow the order of the items list.
                // ScheduleCommands uses the same numbering when it selects items.
                command.Append(string.Format("{1}[{2}_{3}] = {4}",
                        GalvavikConnection.Instance().DataDevice, this.dataTable, this.playlist.Id, itemIndex, "{{"));
                command.Append("value = \"\"" + item.Name + "\"\";");
                // The visible duration is written, so hidden frames are excluded. For example, 300
                // frames with 100 intro frames are written as 200.
                command.Append("duration = \"\"" + item.VisibleDuration + "\"\";");
                command.AppendLine("}};");

                ++itemIndex;
            }

            // Sent on the scene's connection session.
            GalvavikConnection.Instance().SendGenericCmd(command.ToString(), this.scene.ConnectionSessionId);
        }

        void CalculateIntroAndOutroDurations(Window playlistWindow)
        {
            #region Intro Frames Calculate
            // For example, 10 intro frames with introProducts 2 and first scenes of 100 and 50
            // frames gives 160. The scene count limits the sum, so a large product count does not
            // fail.
            this.initialHiddenFrames = this.introFrames;
            int i;
            for (i = 0; i < introProducts; ++i)
            {
                if (i >= playlistWindow.SceneSequence.Count)
                    break;
                this.initialHiddenFrames += playlistWindow.SceneSequence[i].Duration;
            }
            if (this.initialHiddenFrames > 0)
            {
                Log.Debug("GalvavikPlaylistScroller {0}: hiding {1} intro frames", this.type, this.initialHiddenFrames);
                // Hidden intro time is taken from the first item forward. Each touched item takes
                // as much as its duration allows, and its outro is reset to 0. For example, 150
                // hidden frames over items of 100 and 200 gives intros of 100 and 50.
                uint hide = (uint)this.initialHiddenFrames;
                for (i = 0; i < items.Count; ++i)
                {
                    GalvavikPlaylistItem item = this.items[i];
                    uint used = Math.Min(item.Duration, hide);
                    this.items[i] = new GalvavikPlaylistItem(item.Name, item.Duration, used, 0);

                    hide -= used;
                    if (hide == 0)
                        break;
                }
                if (hide > 0)
                {
                    Log.Warning("The scene isn't long enough for the amount of intro time assigned to it.");
                }

                // Hidden intro time beyond the transition frames becomes the scene delay, floored
                // at zero. For example, 160 hidden and 40 transition frames gives a delay of 120.
                scene.ExtraDelayFrames = Math.Max(0, this.initialHiddenFrames - this.initialTransitionFrames);

                Log.Debug("GalvavikPlaylistScroller: scene.ExtraDelayFrames = {0}", scene.ExtraDelayFrames);
            }
            #endregion Intro Frames Calculate

            #region Outro Frames Calculate
            // The outro counts scenes backwards from the last one, and stops once it runs past the
            // first scene, or at once if the window has none.
            this.finalHiddenFrames = outroFrames;
            // Starts at the last scene. With an empty window this is -1, and the loop stops before
            // reading anything.
            i = playlistWindow.SceneSequence.Count - 1;
            for (int j = 0; j < outroProducts; ++j)
            {
                if (i < 0)
                    break;
                this.finalHiddenFrames += playlistWindow.SceneSequence[i].Duration;

                if (--i < 0)
                    break;
            }
            if (this.finalHiddenFrames > 0)
            {
                // The truncated frames are added only when outro hiding is already needed, so they
                // never turn on hiding by themselves.
                this.finalHiddenFrames += this.finalTruncatedFrames;  // Any additional time may just be due to rounding

                Log.Info("GalvavikPlaylistScroller {0}: hiding {1} outro frames", this.type, this.finalHiddenFrames);
                uint hide = (uint)this.finalHiddenFrames;
                i = items.Count - 1;
                // Hidden outro time is used up from the last item backwards, and each item keeps
                // the intro already assigned to it, taking outro only from the frames that the
                // intro leaves. The break comes before the index is decremented, so the index does
                // not go below zero once all the hidden time has been placed.
                for (int j = 0; j < items.Count; ++j)
                {
                    GalvavikPlaylistItem item = this.items[i];
                    // For example, an item of 200 frames with 50 intro frames can hide at most 150
                    // outro frames.
                    uint used = Math.Min(item.Duration - item.IntroFrames, hide);
                    this.items[i] = new GalvavikPlaylistItem(item.Name, item.Duration, item.IntroFrames, used);
                    hide -= used;
                    if (hide == 0)
                        break; // don't allow this to loop back 

                    --i;
                }
                if (hide > 0)
                {
                    Log.Warning("The scene isn't long enough for the amount of intro and outro time assigned to it.");
                }
            }
            #endregion Outro Frames Calculate

            // Remove any items whose duration is fully 
            // consumed by the intro and outro durations.
            for (i = this.items.Count - 1; i >= 0; --i)
            {
                // Only trailing items with no visible frames are removed, and the loop stops at
                // the first item that still shows. Fully hidden items at the front stay in the
                // list.
                if (this.items[i].VisibleDuration > 0)
                    break;

                this.items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Deactivates this scroller's tree path at the given time plus the offset. A negative
        /// offset moves the command earlier.
        /// </summary>
        GalvavikTimedCommand MakeHideCommand(DateTimeFrames when, long additionalFrames = 0)
        {
            DateTimeFrames target = when.AddFrames(additionalFrames);

            Log.Debug("GalvavikPlaylistScroller: Scheduling scroller {0} to be hidden at {1}", this.type, target);

            string cmd = string.Format(
              "T{0} {1}*TREE*{2}*ACTIVE SET 0", target.Time, this.scene.GalvavikPath, this.path);
            return new GalvavikTimedCommand(target, cmd);
        }

        /// <summary>
        /// Builds the same command as MakeHideCommand, but sets the tree active again.
        /// </summary>
        GalvavikTimedCommand MakeShowCommand(DateTimeFrames when, long additionalFrames = 0)
        {
            DateTimeFrames target = when.AddFrames(additionalFrames);

            Log.Info("GalvavikPlaylistScroller: Scheduling scroller {0} to be un-hidden at {1}", this.type, target);

            string cmd = string.Format(
              "T{0} {1}*TREE*{2}*ACTIVE SET 1", target.Time, this.scene.GalvavikPath, this.path);
            return new GalvavikTimedCommand(target, cmd);
        }
    }
}
