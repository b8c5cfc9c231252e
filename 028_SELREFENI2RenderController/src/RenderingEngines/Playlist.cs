/*
 * Base for a loaded playlist. It holds its windows, its duration in frames, its start and cancel
 * times, run-state flags, and timers that unload, expire, cancel, reload and rerun it; subclasses
 * implement loading, running and cancelling. QueueReloadAndRepeatCallback schedules the next
 * iteration by building load and run commands from the playlist parameters and sending them to the
 * Executioner service, either at once or from a timer. Every send opens a fresh WCF channel over
 * NetTcp to the configured Executioner address and closes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using System.Timers;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
    public abstract class Playlist
    {
        private string id;
        private RenderControllerTimer unloadTimer = null;
        private RenderControllerTimer playlistExpirationTimer = null;
        private RenderControllerTimer playlistCancellationTimer = null;
        private RenderControllerTimer playlistReloadTimer = null;
        private RenderControllerTimer playlistRerunTimer = null;
        private ulong connectionSessionId;
        private PlaylistParameters playlistParameters;

        private List<Window> wl = new List<Window>();
        protected long duration;
        /// <summary>
        /// Both start at DateTime.MaxValue until a subclass sets them.
        /// </summary>
        protected DateTimeFrames cancelTime = new DateTimeFrames(DateTime.MaxValue);
        protected DateTimeFrames startTime = new DateTimeFrames(DateTime.MaxValue);
        protected bool isRunning = false;
        protected bool isCancelled = false;
        protected bool isCancelPending = false;

        /// <summary>
        /// The lock used by the flag getters; it is protected so subclasses can take the same
        /// object.
        /// </summary>
        protected Object lockObject = new Object();
        
        public Playlist(string id, long duration, ulong sessionId)
        {
            this.id = id;
			this.duration = duration;
            this.connectionSessionId = sessionId;
        }
        
        public string Id
        {
            get { return this.id; }
        }
        
        public RenderControllerTimer UnloadTimer 
        {
            get { return this.unloadTimer; } 
            set { this.unloadTimer = value; } 
        }

        public RenderControllerTimer PlaylistExpirationTimer 
        {
            get { return this.playlistExpirationTimer; } 
            set { this.playlistExpirationTimer = value; } 
        }

        public RenderControllerTimer PlaylistCancellationTimer 
        { 
            get { return this.playlistCancellationTimer; } 
            set { this.playlistCancellationTimer = value; } 
        }

        public RenderControllerTimer PlaylistReloadTimer
        {
            get { return this.playlistReloadTimer; }
            set { this.playlistReloadTimer = value; }
        }

        public RenderControllerTimer PlaylistRerunTimer 
        {
            get { return this.playlistRerunTimer; }
            set { this.playlistRerunTimer = value; }
        }

        
        public IList<Window> WindowList
        {
            get { return this.wl; }
        }

		public long Duration
		{
		    get {return this.duration; }
		}
		
        public DateTimeFrames StartTime
        {
            get { return this.startTime; }
        }
        
        /// <summary>
        /// Computed on each read from startTime and duration, so it follows later changes to
        /// either.
        /// </summary>
        public DateTimeFrames EndTime
        {
            get { return startTime.AddFrames(duration); }
        }
        
        public DateTimeFrames CancelTime
        {
            get { return this.cancelTime; }
        }
        
        /// <summary>
        /// Each flag getter copies the value under lockObject, so the read cannot interleave with
        /// an update made under the same lock.
        /// </summary>
        public bool IsRunning
        {
            get 
            {
                bool rv;
                lock (lockObject)
                {
                    rv = this.isRunning;
                }
                return rv;
            }
        }
        
        /// <summary>
        /// True while the playlist is running and the board's current render time has not passed
        /// EndTime; a running playlist past its end reports false.
        /// </summary>
        public bool IsOnAir
        {
            get 
            {
                DateTimeFrames CurrentTime;
                lock (lockObject)
                {
                    if (this.isRunning)
                    {
                        CurrentTime = TSIIBoard.Instance.RenderTime;
                        return (this.EndTime >= CurrentTime);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
        
        public bool IsCancelled
        {
            get
            {
                bool rv;
                lock (lockObject)
                {
                    rv = this.isCancelled;
                }
                return rv;
            }
        }
        
		public bool IsCancelPending
		{
		    get
		    {
                bool rv;
                lock (lockObject)
                {
                    rv = this.isCancelPending;
                }
                return rv;
            }
        }
		
		public abstract void Load();
		public abstract void Run(DateTimeFrames startTime, long startDelay);
		public abstract void Cancel();
		public abstract void Cancel(DateTimeFrames cancelTime);
		public abstract void Unload();
		public abstract void Reset();
		public abstract void Update(DateTimeFrames startTime, Playlist p);

        public ulong ConnectionSessionId
        {
            get { return this.connectionSessionId; }
        }

        public PlaylistParameters PlaylistParameters {
            get {return this.playlistParameters;}
            set {this.playlistParameters = value;}
        }

        /// <summary>
        /// Also sets the window's back-reference, which the window needs to reach this playlist's
        /// session id.
        /// </summary>
        public virtual void AddWindow(Window w)
        {
            wl.Add(w);
            w.ParentPlaylist = this;
        }

        /// <summary>
        /// Linear search by Id that returns the first match, or null when none matches.
        /// </summary>
        public Window GetWindow(string id) {
            foreach (Window w in this.WindowList) {
                if (w.Id == id) return w;
            }
            return null;
        }

        /// <summary>
        /// Stops any previously scheduled reload and rerun, then schedules both for the next
        /// iteration relative to this iteration's end. With SceneLoadPreRoll 5 and an end at
        /// 10:00:00, the run command fires at 09:59:55 and the load at 09:59:45, giving the load
        /// twice the pre-roll before the run. If a time has already been reached, the command is
        /// sent at once and no timer is stored.
        /// </summary>
        public void QueueReloadAndRepeatCallback()
        {
            if (PlaylistRerunTimer != null) PlaylistRerunTimer.Stop();
            if (PlaylistReloadTimer != null) PlaylistReloadTimer.Stop();

            // need to start reload timer whether this is the repeat or not:
            // if this is the repeat, then we make another reload and repeat and are done.
            // if this isn't the repeat, then we finish by setting up the reload and repeat for the repeat.
            DateTimeFrames reloadAndRepeatTime = EndTime;
            DateTimeFrames repeatTime = reloadAndRepeatTime.AddSeconds(-Config.SceneLoadPreRoll);
            DateTimeFrames reloadTime = repeatTime.AddSeconds(-2 * Config.SceneLoadPreRoll);

            // Parameters for the next iteration; its run command receives this iteration's end
            // time.
            PlaylistParameters repeatParams = this.playlistParameters.CreateNextIterationParameters();

            Log.Debug("Scheduling reload and rerun for playlist " + this.Id);
            Log.Debug("    Current iteration start time = " + this.StartTime);
            Log.Debug("    Current iteration duration = " + this.Duration);
            Log.Debug("    Current iteration end time = " + this.EndTime);
            Log.Debug("    Next iteration load time = " + reloadTime);
            Log.Debug("    Next iteration play time = " + repeatTime);

            var loadCommand = repeatParams.CreateLoadCommand();
            var now = TSIIBoard.Instance.RenderTime;
            if (reloadTime <= now)
            {
                Playlist.SendCommandToExecutioner(true, loadCommand);
            }
            else
            {
                this.PlaylistReloadTimer = Playlist.SendCommandToExecutioner(reloadTime, true, loadCommand);
            }

            var runCommand = repeatParams.CreateRunCommand(reloadAndRepeatTime);
            if (repeatTime <= now)
            {
                Playlist.SendCommandToExecutioner(true, runCommand);
            }
            else
            {
                this.PlaylistRerunTimer = Playlist.SendCommandToExecutioner(repeatTime, true, runCommand);
            }
        }
                
        /// <summary>
        /// Starts a timer for due whose Elapsed handler sends the command, and returns the timer so
        /// the caller can stop it before it fires. Send failures inside the handler are only
        /// logged.
        /// </summary>
        public static RenderControllerTimer SendCommandToExecutioner(DateTimeFrames due, bool async, string command)
        {
            RenderControllerTimer scheduledTimer = new RenderControllerTimer(due);
            scheduledTimer.Elapsed += delegate(object sender, ElapsedEventArgs e) { SendCommandToExecutioner(async, command); };
            scheduledTimer.Start();
            return scheduledTimer;
        }

        /// <summary>
        /// Sends one command to the Executioner and returns true on success, or false when creating
        /// the channel or making the call fails. Errors are logged, not thrown. A new channel
        /// factory is made for each call and is closed once the call is made.
        /// </summary>
        public static bool SendCommandToExecutioner(bool async, string command)
        {
            Log.Info("Sending command to Executioner:" + command);
            IExecutioner proxy;
            ChannelFactory<IExecutioner> cf = null;
            try
            {
                cf = new ChannelFactory<IExecutioner>(new NetTcpBinding(), Config.Executioner.RemotingUri);
                proxy = cf.CreateChannel();
            }
            catch (Exception ex)
            {
                Log.Error("Connecting to Executioner: " + ex);
                // After a failed setup the factory is aborted rather than closed.
                if (cf != null) cf.Abort();
                return false;
            }
            try
            {
                if (async)
                {
                    proxy.ExecuteAsync(command);
                }
                else
                {
                    proxy.Execute(command);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error sending commands to executioner: " + ex);
                return false;
            }
            finally
            {
                CloseFactory(cf);
            }
            return true;
        }

        /// <summary>
        /// Close can throw on a faulted channel; Abort then releases it without a graceful
        /// shutdown.
        /// </summary>
        private static void CloseFactory(ChannelFactory<IExecutioner> cf)
        {
            try
            {
                cf.Close();
            }
            catch (Exception)
            {
                cf.Abort();
            }
        }
    }    
}
