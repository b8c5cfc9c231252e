/*
 * Drives one playlist on a Galvavik engine. Load pushes updated DP files and loads the windows,
 * Run sets each window's end time, starts it and sends the queued initial timed commands, and
 * Unload or Reset tear it down. Each timed command's number is parsed from the engine response and
 * recorded in GalvavikCommandLog under the playlist Id, and the cancel paths read that log to
 * delete commands on the engine. The isCancelled, isCancelPending and isRunning flags are guarded
 * by lockObject and checked before every send. A timed cancel limits later sends to commands
 * before the cancel time and becomes a full cancel when its timer fires.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Text.RegularExpressions;

using SELREFEN.Util;
using SELREFEN.Util.Logging;

using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik {
    public class GalvavikPlaylist : Playlist {

        /// <summary>
        /// Command text that marks a stop point. When a sent command has exactly this text, the
        /// previously sent stop-point command is deleted on the engine, so the new stop point
        /// replaces the old one.
        /// </summary>
        private string stopPointCmd;
        /// <summary>
        /// Engine number of the last stop-point command sent. It is null or empty when that
        /// response yielded no number, and then the next stop point has nothing to delete.
        /// </summary>
        private string stopPointCommandNumber;

        /// <summary>
        /// Two playlists are equal when they are the same reference, or have the same Id and the
        /// same number of windows with each pair equal under the GalvavikWindow operator. Two nulls
        /// are equal and one null is not. Windows are compared by list position, so the same
        /// windows in another order compare unequal.
        /// </summary>
        public static bool operator == (GalvavikPlaylist p1, GalvavikPlaylist p2) {
            if (Object.ReferenceEquals(p1, p2))
                return true;
            if (((object)p1 == null) || ((object)p2 == null))
                return false;
            if (p1.Id != p2.Id)
                return false;
            if (p1.WindowList.Count != p2.WindowList.Count)
                return false;
            for (int i = 0; i < p1.WindowList.Count; i++) {
                GalvavikWindow w1 = (GalvavikWindow) p1.WindowList[i];
                GalvavikWindow w2 = (GalvavikWindow) p2.WindowList[i];
                if (w1 != w2)
                    return false;
            }
            return true;
        }

        public static bool operator !=(GalvavikPlaylist p1, GalvavikPlaylist p2) {
            return !(p1 == p2);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        /// <summary>
        /// A null argument gives false here, since this instance is never null.
        /// </summary>
        public override bool Equals(object o) {
            return (this == (GalvavikPlaylist) o);
        }

        /// <summary>
        /// Parses a timed-command response: a 'T', four colon-separated numbers, one or more
        /// spaces, then digits captured as cmdNumber. For example 'T10:20:30:05 42 done' yields
        /// '42'. The digits are optional, so 'T1:2:3:4 x' still matches with an empty number.
        /// </summary>
        readonly Regex r = new Regex(@"^T[0-9]+:[0-9]+:[0-9]+:[0-9]+ +(?<cmdNumber>[0-9]*) *.*$");
		
		/// <summary>
		/// Commands queued before Run. Run sends them once under the lock and then clears the list,
		/// and Reset also clears it.
		/// </summary>
		private List<GalvavikTimedCommand> initalTimedCommands = new List<GalvavikTimedCommand>();

        public GalvavikPlaylist(String id, long duration, ulong sessionId) : base(id, duration, sessionId) {
        }

        public List<GalvavikTimedCommand> InitialTimedCommands {
            get {
                return initalTimedCommands;
            }
        }

        public string StopPointCmd {
            get {
                return stopPointCmd;
            }
            set {
                stopPointCmd = value;
            }
        }

        #region Public Methods
        
        public override void Load() {

            GalvavikDpFileManager.Instance().SendUpdatedDPFiles();

            foreach (Window galvavikWindow in WindowList) {
                galvavikWindow.Load();
            }            
        }

        public override void Run(DateTimeFrames startTime, long startDelay) {
            // The playlist is registered before the lock and before the cancel check, so it stays
            // registered even when Run returns early for an already cancelled playlist.
            GalvavikCommandLog.Instance.AddPlaylist(Id);
            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                if (isCancelled) {
                    return;
                }
                this.isRunning = true;
                this.startTime = startTime;
                // Worked example: Duration 300, startDelay 10 and InitialHiddenFrames 20 leave 270
                // frames. The window's EndTime becomes startTime plus 270 frames, which is 30
                // frames earlier than startTime plus Duration.
                foreach (GalvavikWindow galvavikWindow in WindowList) {
                    //Calculate the frames left assuming no delay.
                    long framesLeft = Duration - startDelay - galvavikWindow.InitialHiddenFrames;
                    //Set endTime based on frames left, taking into account startDelay.
                    galvavikWindow.EndTime = startTime.AddFrames(framesLeft);
                    //Pass startTime without delay and startDelay, used for all Window specific debug.
                    galvavikWindow.Run(startTime, startDelay);
                    if (startDelay > 0) {
                        Log.Info("Late Trigger: Trimming EndTime by delay frames: {0}", startDelay);
                        Log.Info("Late Trigger: Each Window Start Time: {0}, Requested End Time: {1}, Actual End Time: {2}",
                            startTime, startTime.AddFrames(Duration), galvavikWindow.EndTime);
                    }
                }
                // This runs while lockObject is held, and SendTimedCmds enters the same Monitor
                // again. That works because Monitor locks are re-entrant on one thread, and
                // SendTimedCmds still checks the cancel flags. The list is cleared afterwards so a
                // later Run does not resend these commands.
                SendTimedCmds(initalTimedCommands);
                initalTimedCommands.Clear();
            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Immediate cancel. The timer from a timed cancel is stopped first so it cannot fire
        /// later. Then every command logged for this playlist is deleted on the engine, and windows
        /// are cleared only if Run had started them.
        /// </summary>
        public override void Cancel() {
            if (PlaylistCancellationTimer != null) {
                PlaylistCancellationTimer.Stop();
                PlaylistCancellationTimer = null;
            }

            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                this.isCancelled = true;
                //Clear queued commands, if any.
                this.CancelPendingCommands();
                if (isRunning) {
                    this.ClearAllWindows();
                }

                isRunning = false;

            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Timed cancel. Logged commands with ExecuteTime at or after cancelTime are deleted now,
        /// and window clears are scheduled at cancelTime. isCancelPending makes later sends keep
        /// only commands before CancelTime until the timer marks the playlist cancelled.
        /// </summary>
        public override void Cancel(DateTimeFrames cancelTime) {
            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                this.cancelTime = cancelTime;
                this.isCancelPending = true;

                this.CancelPendingCommands(cancelTime);
                this.ClearAllWindows(cancelTime);

                // A timer from an earlier timed cancel is stopped, so only the newest cancel time
                // applies.
                if (PlaylistCancellationTimer != null) {
                    PlaylistCancellationTimer.Stop();
				}
				
                try { 

                    PlaylistCancellationTimer = new RenderControllerTimer(cancelTime);
                    // This handler runs on the timer's thread, so it takes lockObject itself
                    // before turning the pending cancel into a full cancel.
                    PlaylistCancellationTimer.Elapsed += delegate(object o, ElapsedEventArgs a) {
                        bool innerLockWasTaken = false;
                        try {
                            Monitor.Enter(lockObject, ref innerLockWasTaken);
                                
                            this.isCancelled = true;
                            this.isCancelPending = false;
                        } finally {
                            if (innerLockWasTaken) Monitor.Exit(lockObject);
                        }
                    };

                    PlaylistCancellationTimer.Start();

                } catch (ArgumentException) {
                    // An ArgumentException from creating or starting the timer is treated as a
                    // cancel time already in the past, so the playlist is marked cancelled at
                    // once. Entering lockObject again here works because this thread already holds
                    // it.
                    Log.Warning("Cancel time of {0} has passed. Can't set timer. Cancelling now at {1}", cancelTime, TSIIBoard.Instance.RenderTime);
                    bool innerLockWasTaken = false;
                    try {
                        Monitor.Enter(lockObject, ref innerLockWasTaken);

                        this.isCancelled = true;
                        this.isCancelPending = false;
                    } finally {
                        if (innerLockWasTaken) Monitor.Exit(lockObject);
                    }
                }

            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Takes the new start time and duration from p and updates each existing window with the
        /// window of the same Id in p. Windows that exist only in p are not added.
        /// </summary>
        public override void Update(DateTimeFrames startTime, Playlist p) {
            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                this.startTime = startTime;
                this.duration = p.Duration;
                
                foreach (Window galvavikWindow in WindowList) {
                    galvavikWindow.Update(startTime, p.GetWindow(galvavikWindow.Id));
                }

            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Not under the lock; isRunning is cleared even if a window throws, but the playlist then
        /// stays in GalvavikCommandLog.
        /// </summary>
        public override void Unload() {
            try {
                foreach (Window galvavikWindow in WindowList) {
                        galvavikWindow.Unload();
                    }
                    GalvavikCommandLog.Instance.RemovePlaylist(Id);

            } finally {
                isRunning = false;
            }
        }

        /// <summary>
        /// isCancelled is set first, under the lock, so sends racing with the reset return without
        /// sending. The timers are then stopped and dropped, the playlist is removed from
        /// GalvavikCommandLog, and each window is reset.
        /// </summary>
        public override void Reset() {
            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);
                this.isCancelled = true;
            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }

            if (UnloadTimer != null) {
                UnloadTimer.Stop();
                UnloadTimer = null;
            }
            
            if (PlaylistExpirationTimer != null) {
                PlaylistExpirationTimer.Stop();
                PlaylistExpirationTimer = null;
            }

            if (PlaylistCancellationTimer != null) {
                PlaylistCancellationTimer.Stop();
                PlaylistCancellationTimer = null;
            }

            if (PlaylistRerunTimer != null) {
                PlaylistRerunTimer.Stop();
                PlaylistRerunTimer = null;
            }

            if (PlaylistReloadTimer != null) {
                PlaylistReloadTimer.Stop();
                PlaylistReloadTimer = null;
            }
            GalvavikCommandLog.Instance.RemovePlaylist(Id);

            foreach (Window galvavikWindow in WindowList) {
                try {
                    galvavikWindow.Reset();
                } catch (Exception e) {
                    //Swallow the error, this can happen for instance
                    //if the engine is not available and the send of the reset will
                    //throw an error because of this.
                    Log.Error("Error resetting window {0}. Reason: {1}", galvavikWindow.Id, e);
                }
            }
            initalTimedCommands.Clear();
        }

        /// <summary>
        /// Sends a batch and pairs responses with commands by position, so the response list is
        /// read as one response per command, in the same order. A command whose response does not
        /// match r gets no Id and is not logged, so the cancel paths will not delete it.
        /// </summary>
        public void SendTimedCmds(IEnumerable<GalvavikTimedCommand> cmds) {

            // Copies the input before the lock, so filtering never changes the caller's collection
            // and a lazy enumerable is read only once.
            List<GalvavikTimedCommand> filteredCmds = new List<GalvavikTimedCommand>();
            filteredCmds.AddRange(cmds);
            
            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                if (isCancelled) {
                    return;
                }

                // With a timed cancel pending, only commands before CancelTime are sent. If none
                // remain, nothing is sent.
                if (isCancelPending) {
                    filteredCmds = FilterCanceledCommands(filteredCmds);
                    if (filteredCmds.Count == 0) {
                        return;
                    }
                }

                List<string> cmdResponses = GalvavikConnection.Instance().SendTimedCmds(filteredCmds, ConnectionSessionId);

                int i = 0;
                foreach (GalvavikTimedCommand t in filteredCmds) {
                    String response = cmdResponses[i];
                    String cmdNumber = null;

                    Match m = r.Match(response);

                    if (m.Success) {
                        cmdNumber = m.Groups["cmdNumber"].Value;
                        t.Id = cmdNumber;
                        GalvavikCommandLog.Instance.Include(Id, t);
                    }

                    // The earlier stop-point number is deleted on the engine, and the new number
                    // is kept. The new number is null when the response did not match r.
                    if (stopPointCmd == t.Cmd) {
                        if (!String.IsNullOrEmpty(stopPointCommandNumber)) {
                            CancelTimedCmd(stopPointCommandNumber);
                        }
                        stopPointCommandNumber = cmdNumber;
                    }
                    i++;
                }
            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Single-command form of SendTimedCmds. It returns the engine command number, or null when
        /// the playlist is cancelled, the command falls at or after a pending cancel time, or the
        /// response does not match r.
        /// </summary>
        public String SendTimedCmd(GalvavikTimedCommand cmd) {
            string commandNumber = null;

            bool lockWasTaken = false;
            try {
                Monitor.Enter(lockObject, ref lockWasTaken);

                if (isCancelled) {
                    return null;
                }

                if (isCancelPending) {                    
                    cmd = FilterCanceledCommands(cmd);
                    if (String.IsNullOrEmpty(cmd.Cmd)) {
                        return null;
                    }
                }

                string response = GalvavikConnection.Instance().SendTimedCmd(cmd, ConnectionSessionId);
                string cmdNumber = null;
                Match m = r.Match(response);

                if (m.Success) {
                    cmdNumber = m.Groups["cmdNumber"].Value;
                    cmd.Id = m.Groups["cmdNumber"].Value;
                    commandNumber = cmdNumber;
                    GalvavikCommandLog.Instance.Include(Id, cmd); //Save the command number for future unload
                }

                if (stopPointCmd == cmd.Cmd) {
                    if (!String.IsNullOrEmpty(stopPointCommandNumber)) {
                        CancelTimedCmd(stopPointCommandNumber);
                    }
                    stopPointCommandNumber = cmdNumber;
                }
            } finally {
                if (lockWasTaken) Monitor.Exit(lockObject);
            }

            return commandNumber;
        }

        /// <summary>
        /// Sent without waiting for a response; the command stays in GalvavikCommandLog.
        /// </summary>
        public void CancelTimedCmd(String cmdNumber) {
            GalvavikConnection.Instance().SendGenericCmdWOResponse("MAIN*GLOBAL*TIMED_COMMAND DELETE " + cmdNumber, ConnectionSessionId);
        }
        #endregion

        #region Private
        private void ClearAllWindows() {
            foreach (Window galvavikWindow in WindowList) {
                galvavikWindow.Clear();
            }
        }

        private void ClearAllWindows(DateTimeFrames clearTime) {
            foreach (Window galvavikWindow in WindowList) {
                galvavikWindow.Clear(clearTime);
            }
        }

        // Returns only commands before the cancel time
        private GalvavikTimedCommand FilterCanceledCommands(GalvavikTimedCommand cmd) {
            // Placeholder with an empty Cmd. SendTimedCmd reads an empty Cmd as the sign that the
            // command was filtered out.
            GalvavikTimedCommand outCmd = new GalvavikTimedCommand(new DateTimeFrames(), String.Empty);
            if (cmd.ExecuteTime < CancelTime) {
                return cmd;
            }
            return outCmd;
        }

        private List<GalvavikTimedCommand> FilterCanceledCommands(IEnumerable<GalvavikTimedCommand> cmds) {
            List<GalvavikTimedCommand> outCmds = new List<GalvavikTimedCommand>();
            foreach (GalvavikTimedCommand cmd in cmds) {
                if (cmd.ExecuteTime < CancelTime) {
                    outCmds.Add(cmd);
                }
            }
            return outCmds;
        }

        /// <summary>
        /// Deletes on the engine every command logged for this playlist. Only when there is at
        /// least one does it append a CancelPlaylist parameter set with this Id for the audio
        /// device, and it sends all of them in one batch without waiting for replies. Each window's
        /// pending clear is cancelled either way. The log entries themselves stay in place.
        /// </summary>
        private void CancelPendingCommands() {
            IEnumerable<GalvavikTimedCommand> cmds = GalvavikCommandLog.Instance.PlaylistCommands(this.Id);
            List<String> cmdStrings = new List<String>();
            foreach (GalvavikTimedCommand cmd in cmds) {
                cmdStrings.Add("MAIN*GLOBAL*TIMED_COMMAND DELETE " + cmd.Id);
            }
            if (cmdStrings.Count > 0) {
                cmdStrings.Add(string.Format("{0}*PARAMETER*CancelPlaylist SET {1}",
                    GalvavikConnection.Instance().AudioDevice, this.Id));

                GalvavikConnection.Instance().SendGenericCmdsWOResponse(cmdStrings, ConnectionSessionId);
            }

            foreach (Window v in this.WindowList) {
                v.CancelPendingClear();
            }
        }

        /// <summary>
        /// Deletes only logged commands with ExecuteTime at or after cancelTime, so earlier
        /// commands still run. No CancelPlaylist message is sent here, and the windows' pending
        /// clears are not touched.
        /// </summary>
        private void CancelPendingCommands(DateTimeFrames cancelTime) {
            IEnumerable<GalvavikTimedCommand> cmds = GalvavikCommandLog.Instance.PlaylistCommands(this.Id);
            List<String> cmdStrings = new List<String>();
            foreach (GalvavikTimedCommand cmd in cmds) {
                if (cmd.ExecuteTime >= cancelTime) {
                    cmdStrings.Add("MAIN*GLOBAL*TIMED_COMMAND DELETE " + cmd.Id);
                }
            }
            if (cmdStrings.Count > 0) {
                GalvavikConnection.Instance().SendGenericCmdsWOResponse(cmdStrings, ConnectionSessionId);
            }
        }
        #endregion
    }
}
