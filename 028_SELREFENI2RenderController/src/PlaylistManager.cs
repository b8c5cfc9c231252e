/*
 * Builds playlists from XML commands and drives their load, run, cancel and unload through a
 * rendering engine. The public tag handlers parse attributes and pass them to private overloads.
 * Those overloads call the IRenderingEngine, keep each Playlist in a dictionary keyed by id, and
 * arm timers. When an unload or expiration timer fires, it enqueues an UnloadPlaylist XML file
 * through RenderControl, so cleanup comes back in as an ordinary command. Init must run before
 * Instance or IsConnected. An EngineConnectionException from any engine call triggers Reset, which
 * resets and drops every stored playlist before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELREFEN.Util.Logging;
using SELREFEN.Util;
using System.Xml;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.RenderController.Galvavik;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.RenderController
{
    public class PlaylistManager
    {
        /// <summary>
        /// This is added to the cancel time before the cancel command is sent to the executioner;
        /// at zero, the command time equals the cancel time.
        /// </summary>
        const int CANCEL_COMMAND_LEAD_TIME_SECONDS = 0;

        /// <summary>
        /// This is the shared instance, set once by Init; Instance, IsConnected and EngineConnected
        /// all go through it.
        /// </summary>
        static PlaylistManager plm = null;
        /// <summary>
        /// This is a connection flag shared through static state. EngineConnected guards it by
        /// locking on the shared instance, and Reset holds it false while a reset is in progress.
        /// </summary>
        static bool engineConnected = true;
        IRenderingEngine engine;
        /// <summary>
        /// This guards adds and removes on playlists and the snapshot taken in LoadPlaylist; plain
        /// lookups elsewhere read without it.
        /// </summary>
        object playlistsLock = new object();
        /// <summary>
        /// Playlists are keyed by id; split copies of a playlist use keys that start with the id
        /// followed by "_", which LoadPlaylist and CancelPlaylist match by prefix.
        /// </summary>
        Dictionary<string, Playlist> playlists = new Dictionary<string, Playlist>();

        /// <summary>
        /// This scratch map holds scene definitions for the window being parsed; ProcessWindow
        /// clears it first, so windows must be parsed one at a time.
        /// </summary>
        Dictionary<string, Scene> tempSceneMap = new Dictionary<string, Scene>();
        /// <summary>
        /// This counts how often each scene id has been referenced in the current window's
        /// sequence, to number its instances; it is cleared before each window's sequence is
        /// walked.
        /// </summary>
        Dictionary<string, int> tempSceneCount = new Dictionary<string, int>();


        public PlaylistManager(IRenderingEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// A later call returns the existing instance and ignores its engine argument. When
        /// time-code display is enabled, Init tries to connect at once; a failure is swallowed.
        /// </summary>
        public static PlaylistManager Init(IRenderingEngine engine)
        {
            if (plm != null) return plm;
            plm = new PlaylistManager(engine);

            if (Config.TimeCodeDisplayEnabled)
            {
                try
                {
                    engine.ForceConnect();
                }
                catch
                {
                    // Don't sweat it - we'll try again if Time Synch is updated or we lose 
                    // and regain our connection.
                }
            }

            return plm;
        }

        public static PlaylistManager Instance()
        {
            if (plm != null) return plm;
            throw new ApplicationException("Must initialize PlaylistManger first with Init()");
        }

        /// <summary>
        /// This reads through the shared instance, so Init must have run first.
        /// </summary>
        public static bool IsConnected()
        {
            return PlaylistManager.plm.EngineConnected;
        }

        public bool EngineConnected
        {
            // Both accessors lock on the shared instance, not on playlistsLock.
            get { lock (PlaylistManager.plm) return PlaylistManager.engineConnected; }
            set { lock (PlaylistManager.plm) PlaylistManager.engineConnected = value; }
        }

        public IRenderingEngine Engine
        {
            get { return this.engine; }
        }

        /// <summary>
        /// Builds the new playlist from the element, then reconciles it with stored entries that
        /// have the same id or are its split copies. For id "A", keys "A" and "A_1" match, but "AB"
        /// does not.
        /// </summary>
        public void LoadPlaylist(string id, XmlElement element, bool noRenderingEngine)
        {
            Log.Info("Processing LoadPlaylist XML tag for playlist {0}", id);

            // The total duration seeds both the engine-built playlist and its parameters'
            // ActualDuration.
            int elementInitialDuration = Convert.ToInt32(XmlUtil.GetAttr(element, "totalDuration"));

            Playlist playlist = engine.PlaylistFactory(id, elementInitialDuration, engine.ConnectionSessionId);
            playlist.PlaylistParameters = new SELREFEN.I2.PlaylistManagement.PlaylistParameters(element);
            playlist.PlaylistParameters.ActualDuration = elementInitialDuration;

            // Each Window child is parsed through ProcessWindow, which reuses the scratch maps, so
            // windows are handled in sequence.
            foreach (XmlElement e in element.SelectNodes("Window"))
            {
                Window w = this.ProcessWindow(e);
                playlist.AddWindow(w);
            }

            // The matches are copied under the lock because CancelPlaylist removes entries from
            // the dictionary while this loop runs.
            List<KeyValuePair<string, Playlist>> splitPlaylistsToCancel = new List<KeyValuePair<string, Playlist>>();
            lock (playlistsLock)
            {
                string prefix = id + "_";
                splitPlaylistsToCancel.AddRange(playlists.Where(kvp => kvp.Key == id || kvp.Key.StartsWith(prefix)));
            }

            bool preScheduled = false;
            foreach (KeyValuePair<string, Playlist> kvp in splitPlaylistsToCancel)
            {
                Playlist scheduledPlaylist = kvp.Value;
                // An on-air playlist that the engine accepts as updatable gets the new content
                // merged in at the current render time, and the new object is never stored. Any
                // other match is cancelled as successful and removed.
                if (scheduledPlaylist.IsOnAir && engine.IsUpdateAllowed(scheduledPlaylist, playlist))
                {
                    if (noRenderingEngine)
                    {
                        Log.Warning("Skipping playlist update! RenderingEngine disabled!");
                        // Returns with nothing stored or loaded; matches earlier in the snapshot
                        // may already have been cancelled.
                        return;
                    }

                    // The updated playlist keeps its dictionary slot, so this flag stops the new
                    // object from being added below.
                    preScheduled = true;
                    DateTimeFrames updateFrames = TSIIBoard.Instance.RenderTime;
                    scheduledPlaylist.Update(updateFrames, playlist);
                    // Stopping these timers keeps the old schedule from unloading, expiring,
                    // reloading or rerunning the updated playlist.
                    if (scheduledPlaylist.UnloadTimer != null)
                        scheduledPlaylist.UnloadTimer.Stop();

                    if (scheduledPlaylist.PlaylistExpirationTimer != null)
                        scheduledPlaylist.PlaylistExpirationTimer.Stop();

                    if (scheduledPlaylist.PlaylistReloadTimer != null)
                        scheduledPlaylist.PlaylistReloadTimer.Stop();

                    if (scheduledPlaylist.PlaylistRerunTimer != null)
                        scheduledPlaylist.PlaylistRerunTimer.Stop();
                }
                else
                {
                    this.CancelPlaylist(scheduledPlaylist.Id, true);
                }
            }

            if (!preScheduled)
            {
                lock (playlistsLock)
                {
                    // Every match under this id was removed by CancelPlaylist's finally block in
                    // the loop above, so Add does not meet one of those keys.
                    this.playlists.Add(id, playlist);
                }

                if (noRenderingEngine)
                {
                    Log.Warning("Skipping playlist load! RenderingEngine disabled!");
                    // With no engine, only the expiration timer is armed. The entry is unloaded
                    // after PlaylistLoadTimeout seconds unless a run stops that timer first.
                    this.QueueExpirationCallback(playlist, TSIIBoard.Instance.CurrentTime.AddSeconds((long)Config.PlaylistLoadTimeout));
                }
                else
                {
                    // The private overload loads the stored entry into the engine and arms the
                    // same expiration timer.
                    this.LoadPlaylist(id);
                }
            }
        }

        public void RunPlaylist(string id, XmlElement element, bool noRenderingEngine)
        {
            Log.Info("Processing RunPlaylist XML tag for playlist {0}", id);

            // The start time is parsed here; the private overload handles a start that has already
            // passed.
            DateTimeFrames startTime = DateTimeFrames.Parse(XmlUtil.GetAttr(element, "startTime"));
            this.RunPlaylist(id, startTime, noRenderingEngine);
        }

        public void CancelPlaylist(string id, XmlElement element)
        {
            Log.Info("Processing CancelPlaylist XML tag for playlist {0}", id);

            DateTimeFrames now = TSIIBoard.Instance.RenderTime;
            // A missing element or a missing startTime attribute both mean cancel now.
            DateTimeFrames cancelTime = (element == null) ? now : DateTimeFrames.Parse(XmlUtil.GetAttr(element, "startTime", now.ToString()));

            // "ldl" and "sidebar", in any case, also match any key starting with that text, such
            // as "LDL2". Other ids match only keys starting with id + "_". Because the id itself
            // is listed first, it can appear twice; the second cancel finds no entry and only
            // logs.
            List<string> relatedPlaylists = new List<string>() { id };
            if (playlists != null && id != null)
            {
                string lcid = id.ToLower();
                if (lcid.Equals("ldl"))
                    relatedPlaylists.AddRange(playlists.Keys.Where(k => k.ToLower().StartsWith(lcid)));
                else if (lcid.Equals("sidebar"))
                    relatedPlaylists.AddRange(playlists.Keys.Where(k => k.ToLower().StartsWith(lcid)));
                else
                    relatedPlaylists.AddRange(playlists.Keys.Where(k => k.ToLower().StartsWith(lcid + "_")));
            }

            // A cancel time at or before now cancels at once with success; a later time goes to
            // the scheduling overload.
            if (cancelTime <= now)
            {
                relatedPlaylists.ForEach(i => { this.CancelPlaylist(i, true); });
            }
            else
            {
                relatedPlaylists.ForEach(i => { this.CancelPlaylist(i, cancelTime); });
            }
        }

        public void UnloadPlaylist(string id, XmlElement element)
        {
            Log.Info("Processing UnloadPlaylist XML tag for playlist {0}", id);

            this.UnloadPlaylist(id);
        }

        /// <summary>
        /// This is a dictionary lookup without the lock.
        /// </summary>
        public bool PlaylistActive(string id)
        {
            return playlists.ContainsKey(id);
        }

        public void UpdateGalvavikDpFiles(string id, XmlElement element)
        {
            Log.Info("Processing UpdateGalvavikDpFiles XML tag for playlist {0}", id);

            List<string> dpFiles = new List<string>();
            // The path of each DpFile child is collected in document order and the whole list is
            // handed to the manager.
            foreach (XmlElement e in element.SelectNodes("DpFile"))
            {
                string dpFileRelative = XmlUtil.GetAttr(e, "path");
                dpFiles.Add(dpFileRelative);
            }

            GalvavikDpFileManager.Instance().UpdateDpFiles(dpFiles);
        }

        public void Reset()
        {
            // The flag reads false for the length of the reset; the finally sets it back to true
            // even if the reset itself fails.
            this.EngineConnected = false;
            try
            {
                Log.Warning("Lost connection to {0}. Resetting Playlist Manager!", this.engine.Name);
                lock (playlistsLock)
                {
                    foreach (Playlist p in playlists.Values)
                    {
                        // Each playlist is reset in its own try, so one failure does not stop the
                        // rest; each is recorded as a failed end.
                        try
                        {
                            SELREFEN.I2.Util.AdAuditRecord.LogEvent(p.Id, false, "Reset of rendering engine");
                            p.Reset();
                            EventLogger.LogEvent(new PlaylistGalvavikEndEvent(p.Id, false));
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error resetting playlist {0}. Reason: {1}", p.Id, ex);
                        }
                    }
                }

                // Emptying the map means later commands for these ids find no entry, and later
                // loads start fresh.
                this.playlists.Clear();
            }
            catch (Exception ex)
            {
                Log.Error("Error resetting playlists, {0}", ex);
            }
            finally
            {
                this.EngineConnected = true;
            }
        }

        public Playlist GetPlaylist(string id)
        {
            Playlist p = null;
            try
            {
                // A missing key surfaces as an ApplicationException instead of the dictionary's
                // own exception.
                p = this.playlists[id];
            }
            catch { throw new ApplicationException(string.Format("Error getting playlist {0}.", id)); }

            return p;
        }

        public bool PlaylistRunning
        {
            get
            {
                // True as soon as any stored playlist reports running; the values are enumerated
                // without the lock.
                foreach (Playlist p in playlists.Values)
                {
                    if (p.IsRunning)
                        return true;
                }

                return false;
            }
        }


        /// <summary>
        /// The playlist must already be stored under id. After a successful engine load, the
        /// expiration timer will unload it after PlaylistLoadTimeout seconds unless RunPlaylist
        /// stops that timer. A connection failure resets everything; any other error cancels the
        /// entry as failed, which removes it, and rethrows.
        /// </summary>
        void LoadPlaylist(string id)
        {
            Log.Info("Loading playlist {0} in {1}", id, engine.Name);

            try
            {
                Playlist p = playlists[id];
                engine.LoadPlaylist(p);
                this.QueueExpirationCallback(p, TSIIBoard.Instance.CurrentTime.AddSeconds((long)Config.PlaylistLoadTimeout));
            }
            catch (EngineConnectionException)
            {
                this.Reset();
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Error loading playlist {0}. Reason: {1}", id, ex);
                CancelPlaylist(id, false);
                throw;
            }
        }

        void RunPlaylist(string id, DateTimeFrames startTime, bool noRenderingEngine)
        {
            Log.Info("Running playlist {0} at {1} in {2}", id, startTime, engine.Name);

            // The begin event is logged before the lookup, so each run request gets a matching end
            // event on the missing-entry paths.
            EventLogger.LogEvent(new PlaylistGalvavikBeginEvent(id));

            if (!playlists.ContainsKey(id))
            {
                // A missing copy split is reported as a successful end; any other missing id is
                // reported as a failure.
                if (AdAuditRecord.IsACopySplit(id))
                {
                    EventLogger.LogEvent(new PlaylistGalvavikEndEvent(id, true));
                }
                else
                {
                    Log.Warning("Could not find a playlist with id {0}. Cannot run! Did we miss the LOAD?", id);
                    EventLogger.LogEvent(new PlaylistGalvavikEndEvent(id, false));
                }
                return;
            }

            try
            {
                DateTimeFrames now = TSIIBoard.Instance.RenderTime;
                long framesLate = 0;
                // Subtracting DateTimeFrames gives frames. If now is 10 frames past the requested
                // start, the start moves to now and 10 is passed to the engine as the lateness.
                if (now > startTime)
                {
                    long framesLateAfterAdjustment = now - startTime;
                    Log.Warning("Late trigger: Requested start time has already passed! Requested: {0} UTC; Now: {1} UTC; Late: {2} frames", startTime, now, framesLateAfterAdjustment);
                    Log.Info("Late trigger: Adjusting playlist start time to be: {0}", now);
                    startTime = now;
                    framesLate = framesLateAfterAdjustment;
                }

                Playlist p = playlists[id];

                // A second run request for a running playlist only stops its expiration timer.
                if (p.IsRunning)
                {
                    if (p.PlaylistExpirationTimer != null)
                    {
                        p.PlaylistExpirationTimer.Stop();
                    }

                    return;
                }

                // With no engine, an unload timer already present means this playlist was already
                // handled as run, so the request is ignored.
                if (noRenderingEngine && p.UnloadTimer != null)
                {
                    return;
                }
                p.PlaylistExpirationTimer.Stop();

                // Duration is in frames and becomes whole seconds at 30 per second: 900 frames
                // gives 30 s and 905 frames also gives 30 s. The unload fires that long after the
                // start, plus PlaylistCleanupDelay.
                long frames = p.Duration;
                this.QueueUnloadCallback(p, startTime.AddSeconds((frames / 30L) + Config.PlaylistCleanupDelay));

                // With no engine, the unload timer alone carries the playlist to its end.
                if (noRenderingEngine)
                {
                    return;
                }

                engine.RunPlaylist(p, startTime, framesLate);
                // For reload-and-repeat playlists, the next cycle is armed by the playlist only
                // after the engine accepted the run.
                if (p.PlaylistParameters.ReloadAndRepeat)
                {
                    p.QueueReloadAndRepeatCallback();
                }
            }
            catch (EngineConnectionException cnx)
            {
                this.Reset();
                throw cnx;
            }
            catch (Exception ex)
            {
                // Any other failure is audited and logged as a failed end, and the entry is
                // cancelled and removed before rethrowing.
                string message = "Error running playlist " + id + ". Reason: " + ex;
                Log.Error(message);
                AdAuditRecord.LogEvent(id, false, message);
                EventLogger.LogEvent(new PlaylistGalvavikEndEvent(id, false));
                this.CancelPlaylist(id, false);
                throw ex;
            }
        }

        /// <summary>
        /// Writes a RenderControl document holding one UnloadPlaylist element with this id to a
        /// temp file under RenderControlDocsRoot and returns its path. The file is written when a
        /// timer is armed, not when it fires.
        /// </summary>
        string BuildUnloadPlaylistFile(string playlistId)
        {
            string xmlFile = Toolbox.GetTempFileName(Config.RenderControlDocsRoot, "UnloadPlaylist" + playlistId, ".xml");

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement elemRenderControl = xmlDoc.CreateElement("RenderControl");
            xmlDoc.AppendChild(elemRenderControl);

            XmlElement elemStartPlaylist = xmlDoc.CreateElement("UnloadPlaylist");
            elemStartPlaylist.SetAttribute("id", playlistId.ToString());
            elemRenderControl.AppendChild(elemStartPlaylist);

            xmlDoc.Save(xmlFile);

            return xmlFile;
        }

        /// <summary>
        /// Replaces any existing unload timer. When it elapses, the file is enqueued into
        /// RenderControl under its lock, and the unload then arrives through UnloadPlaylist(id,
        /// element). If there is no RenderControl instance at that moment, nothing is enqueued.
        /// </summary>
        void QueueUnloadCallback(Playlist p, DateTimeFrames unloadTime)
        {
            if (p.UnloadTimer != null)
                p.UnloadTimer.Stop();

            string xmlFile = this.BuildUnloadPlaylistFile(p.Id);

            p.UnloadTimer = new RenderControllerTimer(unloadTime);
            p.UnloadTimer.Elapsed += (a, c) =>
            {
                lock (RenderControl.Locker)
                {
                    if (RenderControl.Instance != null)
                        RenderControl.Instance.EnqueueDoc(xmlFile);
                }
            };
            p.UnloadTimer.Start();
        }

        /// <summary>
        /// This has the same shape as the unload timer but uses the expiration timer. Both enqueue
        /// the same UnloadPlaylist command, so a loaded playlist that never runs is still unloaded.
        /// </summary>
        void QueueExpirationCallback(Playlist p, DateTimeFrames expireTime)
        {
            if (p.PlaylistExpirationTimer != null)
                p.PlaylistExpirationTimer.Stop();

            string xmlFile = this.BuildUnloadPlaylistFile(p.Id);

            p.PlaylistExpirationTimer = new RenderControllerTimer(expireTime);
            p.PlaylistExpirationTimer.Elapsed += (a, c) =>
            {
                lock (RenderControl.Locker)
                {
                    if (RenderControl.Instance != null)
                        RenderControl.Instance.EnqueueDoc(xmlFile);
                }
            };
            p.PlaylistExpirationTimer.Start();
        }

        /// <summary>
        /// Cancels immediately. It stops all four timers so none fires for a removed entry, logs
        /// the end event with the given success flag, then asks the engine to cancel. The finally
        /// removes the entry even if the engine call throws.
        /// </summary>
        void CancelPlaylist(string id, bool success)
        {
            Log.Info("Now cancelling playlist {0} in {1}", id, engine.Name);

            if (!playlists.ContainsKey(id))
            {
                Log.Debug("CancelPlaylist - playlists[] does not contain key {0}.", id);
                return;
            }

            try
            {
                Playlist p = this.playlists[id];
                if (p.UnloadTimer != null)
                    p.UnloadTimer.Stop();
                if (p.PlaylistExpirationTimer != null)
                    p.PlaylistExpirationTimer.Stop();
                if (p.PlaylistRerunTimer != null)
                    p.PlaylistRerunTimer.Stop();
                if (p.PlaylistReloadTimer != null)
                    p.PlaylistReloadTimer.Stop();

                EventLogger.LogEvent(new PlaylistGalvavikEndEvent(id, success));
                SELREFEN.I2.Util.AdAuditRecord.LogEvent(id, false, "Playlist cancelled.");

                engine.CancelPlaylist(p);
            }
            catch (EngineConnectionException)
            {
                this.Reset();
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Error cancelling playlist {0}. Reason: {1}", id, ex);
                throw;
            }
            finally
            {
                lock (playlistsLock)
                {
                    this.playlists.Remove(id);
                }
            }
        }

        /// <summary>
        /// Schedules a cancel for a later time. A reload-and-repeat playlist is handled by
        /// comparing the time against its next rerun. A plain playlist must already be running, and
        /// then gets an unload timer at cancel time plus PlaylistCleanupDelay and an engine cancel
        /// at that time.
        /// </summary>
        void CancelPlaylist(string id, DateTimeFrames cancelTime)
        {
            Log.Info("Scheduling cancel of playlist {0} at {1} in {2}", id, cancelTime, engine.Name);

            if (!playlists.ContainsKey(id))
            {
                Log.Debug("Cannot cancel playlist - playlists[] does not contain key {0}.", id);
                return;
            }

            try
            {
                Playlist p = playlists[id];

                // The next rerun is still after the cancel time, so that rerun and its reload are
                // dropped. Unload is armed for after the cancel, and the engine is told the cancel
                // time.
                if (p.PlaylistParameters.ReloadAndRepeat)
                {
                    if (p.PlaylistRerunTimer != null &&
                        cancelTime < p.PlaylistRerunTimer.DateTimeToRun)
                    {
                        p.PlaylistRerunTimer.Stop();
                        p.PlaylistRerunTimer = null;
                        if (p.PlaylistReloadTimer != null)
                        {
                            p.PlaylistReloadTimer.Stop();
                            p.PlaylistReloadTimer = null;
                        }

                        this.QueueUnloadCallback(p, cancelTime.AddSeconds(Config.PlaylistCleanupDelay));

                        // We have to send a cancel message so that the Textillate can use Start=0 in SceneType.REMOVE;
                        // otherwise, it continues to output data with Start & End values being bogus, which
                        // ruins it for the next scheduled retrigger.

                        engine.CancelPlaylist(p, cancelTime);
                    }
                    else // We're already reloading or deleted. Just set a timer to cancel.
                    {
                        // Here the rerun timer is gone or due before the cancel time. The pending
                        // unload is dropped. A first request sends a cancel command to the
                        // executioner: at once if its time has come, otherwise through a timer
                        // kept in PlaylistCancellationTimer. A repeat request while that timer is
                        // pending stops it and has the engine cancel directly.
                        if (p.UnloadTimer != null)
                        {
                            p.UnloadTimer.Stop();
                            p.UnloadTimer = null;
                        }

                        if (p.PlaylistCancellationTimer == null)
                        {
                            //Send to LocalExecutioner to Cancel
                            string cancelParams = p.PlaylistParameters.CreateCancelCommand(cancelTime);
                            // With a lead of zero, this is the cancel time itself.
                            DateTimeFrames ctMinuslead = cancelTime.AddSeconds(CANCEL_COMMAND_LEAD_TIME_SECONDS);
                            DateTimeFrames now = TSIIBoard.Instance.RenderTime;
                            if (ctMinuslead <= now)
                                Playlist.SendCommandToExecutioner(false, cancelParams);
                            else
                                p.PlaylistCancellationTimer = Playlist.SendCommandToExecutioner(ctMinuslead, true, cancelParams);
                        }
                        else
                        {
                            //stop the timer and send one now
                            p.PlaylistCancellationTimer.Stop();
                            p.PlaylistCancellationTimer = null;
                            engine.CancelPlaylist(p, cancelTime);
                        }
                    }
                }
                else
                {
                    // A plain playlist that is not running is left untouched, and no cancel is
                    // scheduled.
                    if (!p.IsRunning)
                    {
                        Log.Error("Cannot schedule a playlist cancel in the future! Playlist {0} is not running yet.", id);
                        return;
                    }

                    this.QueueUnloadCallback(p, cancelTime.AddSeconds(Config.PlaylistCleanupDelay));
                    engine.CancelPlaylist(p, cancelTime);
                }

            }
            catch (EngineConnectionException)
            {
                this.Reset();
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Error scheduling cancellation of playlist {0}. Reason: {1}", id, ex);
                throw;
            }
        }

        /// <summary>
        /// Unloads the entry and reports whether every window had all its products loaded; the
        /// first window that did not marks the unload as failed. The entry is removed in the
        /// finally block whether or not the engine call succeeds.
        /// </summary>
        void UnloadPlaylist(string id)
        {
            Log.Info("Unloading playlist {0} in {1}", id, engine.Name);

            if (!playlists.ContainsKey(id))
            {
                Log.Debug("UnloadPlaylist - playlists[] does not contain key {0}.", id);
                return;
            }

            try
            {
                Playlist p = playlists[id];

                bool loadSuccess = true;
                string logMessage = "";
                foreach (Window w in p.WindowList)
                {
                    if (!w.AllLoaded)
                    {
                        loadSuccess = false;
                        logMessage = "All products were not loaded.";
                        break;
                    }
                }

                // Do NOT log split playlist ids. Only the root playlist gets logged here
                if (!AdAuditRecord.IsACopySplit(id))
                {
                    AdAuditRecord.LogEvent(id, loadSuccess, logMessage);
                }

                EventLogger.LogEvent(new PlaylistGalvavikEndEvent(id, loadSuccess));
                engine.UnloadPlaylist(p);
            }
            catch (EngineConnectionException cnx)
            {
                this.Reset();
                throw cnx;
            }
            catch (Exception ex)
            {
                Log.Error("Error unloading playlist {0}. Reason: {1}", id, ex);
                throw ex;
            }
            finally
            {
                lock (playlistsLock)
                {
                    this.playlists.Remove(id);
                }
            }
        }

        /// <summary>
        /// Reads the window attributes; transition and scrollWindow default to empty and
        /// immediateReplace to true. Scene definitions go into the scratch map first so the
        /// sequence can refer to them by id. A SceneSequence child is required.
        /// </summary>
        Window ProcessWindow(XmlElement element)
        {
            string windowId = XmlUtil.GetAttr(element, "id");
            string transition = XmlUtil.GetAttr(element, "transition", "");
            string scrollWindow = XmlUtil.GetAttr(element, "scrollWindow", "");
            bool immediateReplace = Convert.ToBoolean(XmlUtil.GetAttr(element, "immediateReplace", "True"));

            Window w = engine.WindowFactory(windowId, transition, scrollWindow, immediateReplace);

            tempSceneMap.Clear();
            foreach (XmlElement e in element.SelectNodes("Scenes/Scene"))
            {
                this.ProcessSceneDefinition(e);
            }

            List<SceneRef> sl = new List<SceneRef>();
            XmlElement sequences = (XmlElement)element.SelectSingleNode("SceneSequence");
            if (sequences == null)
                throw new ApplicationException(string.Format("Invalid Playlist Error: No Sequence Blocks Defined for window {0}", windowId));

            tempSceneCount.Clear();
            this.ProcessSequence(w, sequences, sl);
            w.SceneSequence = sl;

            return w;
        }

        /// <summary>
        /// A missing name falls back to the text after the last backslash of the path, so "a\b\c"
        /// gives "c". hideInTransition is true only for the text "true" in any case. A repeated
        /// scene id makes Dictionary.Add throw.
        /// </summary>
        void ProcessSceneDefinition(XmlElement element)
        {
            string sceneId = XmlUtil.GetAttr(element, "id");
            string scenePath = XmlUtil.GetAttr(element, "path");
            string sceneName = XmlUtil.GetAttr(element, "name", "");
            string displayBucket = XmlUtil.GetAttr(element, "displayBucket", "");
            string displayIcon = XmlUtil.GetAttr(element, "displayIcon", "");
            bool hideInTransition = XmlUtil.GetAttr(element, "hideInTransition", "false").ToLower() == "true";

            if (String.IsNullOrEmpty(sceneName))
            {
                if (scenePath.Contains('\\'))
                {
                    sceneName = scenePath.Substring(scenePath.LastIndexOf('\\') + 1);
                }
                else
                {
                    sceneName = scenePath;
                }
            }

            Scene s = engine.SceneFactory(sceneId, scenePath, sceneName, displayBucket, displayIcon, hideInTransition);
            foreach (XmlElement e in element.SelectNodes("Refs/Ref"))
            {
                s.AddDataReference(this.ProcessRefs(e));
            }

            this.tempSceneMap.Add(sceneId, s);
        }

        /// <summary>
        /// Walks the children in order and recurses into nested sequences, each with its own
        /// repeat. With repeat = 2, the loop checks 2, 1, then 0 and makes three passes. The first
        /// reference to a scene uses the definition itself as "id-1", and later ones use clones
        /// "id-2", "id-3", with counts shared across the whole window. An unknown sceneId throws.
        /// </summary>
        void ProcessSequence(Window w, XmlElement element, List<SceneRef> sl)
        {
            int repeat = Convert.ToInt32(XmlUtil.GetAttr(element, "repeat", "0"));
            do
            {
                foreach (object o in element.ChildNodes)
                {
                    XmlElement e = o as XmlElement;
                    if (e != null)
                    {
                        if (e.Name == "SceneRef")
                        {
                            string sceneId = XmlUtil.GetAttr(e, "sceneId");
                            // The duration is parsed as a 32-bit integer and then widened to long.
                            long duration = Convert.ToInt32(XmlUtil.GetAttr(e, "duration"));

                            Scene scene = this.tempSceneMap[sceneId];
                            Scene sceneInstance;

                            if (!this.tempSceneCount.ContainsKey(sceneId))
                            {
                                this.tempSceneCount[sceneId] = 1;
                                sceneInstance = scene;
                            }
                            else
                            {
                                this.tempSceneCount[sceneId]++;
                                sceneInstance = (Scene)scene.Clone();
                            }

                            // The SceneRef and the scene object get the same instance id, which
                            // ties each sequence entry to its scene in the window.
                            string instanceId = String.Format("{0}-{1}", sceneId, this.tempSceneCount[sceneId]);
                            sl.Add(new SceneRef(instanceId, duration));
                            sceneInstance.Id = instanceId;
                            w.AddScene(sceneInstance);
                        }

                        if (e.Name == "SceneSequence")
                        {
                            this.ProcessSequence(w, e, sl);
                        }
                    }
                }
            } while (repeat-- > 0);
        }

        /// <summary>
        /// The data sits in the child element named by the type attribute, and each element child
        /// under it is added as a name and inner-text pair. Text and comment nodes are skipped. The
        /// template attribute is optional and defaults to null.
        /// </summary>
        DataReference ProcessRefs(XmlElement element)
        {
            string name = XmlUtil.GetAttr(element, "name");
            string type = XmlUtil.GetAttr(element, "type");
            string key = XmlUtil.GetAttr(element, "resolvedKey");
            string caption = XmlUtil.GetAttr(element, "template", null);
            DataReference d = engine.DataReferenceFactory(name, type, key, caption);

            XmlNode refData = element.SelectSingleNode(type);
            foreach (XmlNode n in refData.ChildNodes)
            {
                if (n.NodeType == XmlNodeType.Element)
                {
                    d.AddDataElement(n.Name, n.InnerText);
                }
            }

            return d;
        }
    }
}
