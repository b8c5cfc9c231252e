/*
 * Represents one audio clip placed on a Galvavik scene track and turns it into renderer keyframes
 * and director stop points. LoadAudioClip is the entry point: it resolves the track from the scene
 * and deletes any keyframes this object created earlier. When a clip name and a positive duration
 * are set, it then adds clip, volume and balance keyframes over the Galvavik connection and
 * registers start and end stop points with the track's director. The keyframe handles returned by
 * the renderer are kept in fields so a later load can delete them. SchedulePlayback then yields a
 * playback command between the two stop points, but only after a load that found the clip file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SELREFEN.Util;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.RenderController.Galvavik
{
    public abstract class GalvavikAudio : ICloneable
    {
        /// <summary>
        /// Orders audio items by StartFrame, earliest first; a negative result means x starts
        /// before y.
        /// </summary>
        public class GalvavikAudioComparer : IComparer<GalvavikAudio>
        {
            
            public virtual int Compare(GalvavikAudio x, GalvavikAudio y)
            {
                return x.StartFrame - y.StartFrame;
            }
        }
        /// <summary>
        /// A single shared instance is enough because the comparer holds no state.
        /// </summary>
        static GalvavikAudioComparer comparer = new GalvavikAudioComparer();
        public static GalvavikAudioComparer Comparer { get { return comparer; } }
        
        private int startFrame;
        private int endFrame;
        private double volume;
        private double balance;
        private double clipStart;
        private string startStopPoint;
        private string endStopPoint;
        private int track;
        private double inputVolume;
        
        /// <summary>
        /// Resolved lazily by LoadAudioTrack from the scene by track number and then reused; it
        /// stays null until the first LoadAudioClip.
        /// </summary>
        private GalvavikAudioTrack audioTrack = null;
        
        /// <summary>
        /// Renderer handles for keyframes this object created; null means there is nothing to
        /// delete. Index 0 of each array is the keyframe at the clip start and index 1 the keyframe
        /// at the clip end.
        /// </summary>
        private string clipKeyFrame = null;
        private string[] volumeKeyFrame = null;
        private string[] balanceKeyFrame = null;

        private GalvavikScene scene;
		
		private bool loaded;
		
		protected string audioClip;
        protected double duration;
        /// <summary>
        /// Stored unchanged; CreateKeyFrames skips setting the clip name when it equals 3.
        /// </summary>
        private int mode;
        
        /// <summary>
        /// Constructor for an item with no clip: audioClip is null and duration is 0, so
        /// LoadAudioClip only resolves the track and deletes old keyframes, and creates none.
        /// </summary>
        public GalvavikAudio(double volume, double balance, int startFrame, int endFrame,
        				int track, double inputVolume, GalvavikScene scene, int mode)
        	: this(volume, balance, startFrame, endFrame, track, inputVolume, scene, null, 0.0, 0.0, mode)
        {
        }
        
        public GalvavikAudio(double volume, double balance, int startFrame, int endFrame,
        				int track, double inputVolume, GalvavikScene scene, string audioClip,
        				double clipStart, double duration, int mode)
        {
            this.scene = scene;
            // Stop-point names derive from the frames: startFrame 120 and endFrame 300 give
            // "120_S" and "300_E". CreateKeyFrames registers these names with the director, and
            // SchedulePlayback plays between them.
            this.startStopPoint = startFrame.ToString() + "_S";
            this.endStopPoint = endFrame.ToString() + "_E";
            this.startFrame = startFrame;
            this.endFrame = endFrame;
            this.track = track;
            this.inputVolume = inputVolume;
            this.audioClip = audioClip;
            this.duration = duration;
            this.clipStart = clipStart;
            this.volume = volume;
            this.balance = balance;
            this.loaded = false;
            this.mode = mode;
            
            this.audioTrack = null;
            this.clipKeyFrame = null;
            // Two slots each, matching the start and end keyframes written by CreateKeyFrames.
            this.volumeKeyFrame = new string[2];
            this.balanceKeyFrame = new string[2];
        }
        
        public object Clone()
        {
            // MemberwiseClone copies fields by reference, so only the track is given its own copy
            // here; other reference fields, such as scene, still point to the same objects as the
            // original.
            GalvavikAudio clone = this.MemberwiseClone() as GalvavikAudio;
            clone.audioTrack = (GalvavikAudioTrack) this.audioTrack.Clone();
            return clone;
        }
        
		/// <summary>
		/// Rebuilds this item's renderer keyframes at offset (in frames) and returns the offset for
		/// the next item, or 0.0 when there is no clip or the duration is not positive. The order
		/// matters: the track must be resolved before DeleteKeyFrames reads its channel names, and
		/// old keyframes are removed before new handles overwrite theirs. Throws
		/// ApplicationException from LoadAudioTrack when the track, its clip channel or its
		/// director is missing.
		/// </summary>
		public double LoadAudioClip(double offset)
		{
			// Reset first, so a skipped or failed load leaves Loaded false and SchedulePlayback
			// yields nothing.
			this.loaded = false;
		    this.LoadAudioTrack();
		    this.DeleteKeyFrames();
			
			if (!string.IsNullOrEmpty(this.audioClip) && (this.duration > 0.0))
			{
			    return CreateKeyFrames(offset);
			}
			return 0.0;
		}
		
        /// <summary>
        /// Converts StartFrame to an absolute offset through the director for a scene of
        /// sceneDuration, then adds it to the command time; the double result is truncated to uint.
        /// </summary>
        public DateTimeFrames StartTime(DateTimeFrames cmdTimeFrames, GalvavikDirector director, long sceneDuration)
        {
            Double absOffset = director.CalcAbsoluteTime((long)this.StartFrame, sceneDuration);
            return cmdTimeFrames.AddFrames((uint)absOffset);
        }
        
        /// <summary>
        /// An iterator, so nothing runs until it is enumerated. It yields one command, timed at
        /// this item's start, that plays the director section from StartStopPoint to EndStopPoint;
        /// it yields none when the last load did not set Loaded.
        /// </summary>
        public IEnumerable<GalvavikTimedCommand> SchedulePlayback(DateTimeFrames cmdTimeFrames, GalvavikDirector director, long sceneDuration)
        {
            if (this.Loaded)
            {
                cmdTimeFrames = this.StartTime(cmdTimeFrames, director, sceneDuration);
                // The command text carries the already shifted start time, prefixed with "T".
                string cmdTimeString = "T" + cmdTimeFrames.Time;
                yield return new GalvavikTimedCommand(cmdTimeFrames, 
                                                 audioTrack.Director.PlaybackSection(cmdTimeString, this.StartStopPoint,
                                                                                     this.EndStopPoint));

            }
        }
        
        /// <summary>
        /// Resolves the track once and checks that it has a clip channel and a director; each
        /// missing piece throws an ApplicationException naming the track and scene. Once audioTrack
        /// is set, later calls return at once without checking again.
        /// </summary>
        private void LoadAudioTrack()
        {
            if (this.audioTrack != null)
            {
                return;
            }
            this.audioTrack = scene.GetAudioTrack(this.Track);
            if (this.audioTrack == null)
            {
                throw new System.ApplicationException(string.Format("Track '{0}' not found in Scene '{1}' can not add audio KeyFrame.", 
                                                                    this.Track, 
                                                                    scene.GalvavikShortName));
            }
            if (string.IsNullOrEmpty(this.audioTrack.ClipChannel))
            {
                throw new System.ApplicationException(string.Format("Track '{0}' clipname Channel not found in Scene '{1}' can not add audio KeyFrame.", 
                                                                    this.Track, 
                                                                    scene.GalvavikShortName));
            }
            if (this.audioTrack.Director == null)
            {
                throw new System.ApplicationException(string.Format("Track '{0}' director not found in Scene '{1}' can not add audio KeyFrame.", 
                                                                    this.Track, 
                                                                    scene.GalvavikShortName));
            }
        }
        
        /// <summary>
        /// When a handle is stored, sends the renderer a delete as
        /// "&lt;channel&gt;*KEY*&lt;keyframe&gt; DELETE". The ref parameter lets the caller's field
        /// or array slot be cleared in place, and it is set to null even when nothing was sent.
        /// </summary>
        private void DeleteKeyFrame(string channel, ref string keyframe)
        {
            if (!string.IsNullOrEmpty(keyframe))
            {
                string cmd = channel + "*KEY*" + keyframe + " DELETE";
                GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
            }
            keyframe = null;
        }
        
		/// <summary>
		/// Deletes all five possible keyframes: the clip keyframe, plus volume and balance at both
		/// start and end. Assumes audioTrack has already been resolved.
		/// </summary>
		private void DeleteKeyFrames()
        {
            DeleteKeyFrame(this.audioTrack.ClipChannel, ref this.clipKeyFrame);
            DeleteKeyFrame(this.audioTrack.VolumeChannel, ref this.volumeKeyFrame[0]);
            DeleteKeyFrame(this.audioTrack.VolumeChannel, ref this.volumeKeyFrame[1]);
            DeleteKeyFrame(this.audioTrack.BalanceChannel, ref this.balanceKeyFrame[0]);
            DeleteKeyFrame(this.audioTrack.BalanceChannel, ref this.balanceKeyFrame[1]);
		}
		
		/// <summary>
		/// Adds keyframes for a clip starting at offset frames and returns the offset after it.
		/// Frames become renderer seconds by dividing by 30: offset 60 and duration 90 give
		/// keyframes at 2.0 s and 5.0 s, an end stop point at 60 + 90 + 2 = 152, and a return value
		/// of 154. A response starting with '#' is taken as the new keyframe's handle; any other
		/// response leaves the handle null and, for volume and balance, skips setting the value.
		/// </summary>
		private double CreateKeyFrames(double offset)
		{
            // The start stop point sits at offset itself.
            this.audioTrack.Director.AddEvent(this.StartStopPoint, GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT, (long)offset, 0L);
            double offSec = offset / 30.0;

            string cmd = audioTrack.ClipChannel + " ADD " + offSec;
            string resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
            if (resp.Length > 0 && resp[0] == '#')
            {
                this.clipKeyFrame = resp;
            }

            // The volume and balance channels are optional; the clip channel's presence is checked
            // in LoadAudioTrack.
            if (this.audioTrack.VolumeChannel != null)
            {
                cmd = audioTrack.VolumeChannel + " ADD " + offSec;
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                if (resp.Length > 0 && resp[0] == '#')
                {
                    this.volumeKeyFrame[0] = resp;
                    // Volume and balance are sent scaled by 100, so 0.75 becomes 75.
                    cmd = this.volumeKeyFrame[0] + "*VALUE SET " + (this.Volume * 100.0);
                    GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                }
            }
            if (this.audioTrack.BalanceChannel != null)
            {
                cmd = audioTrack.BalanceChannel + " ADD " + offSec;
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                if (resp.Length > 0 && resp[0] == '#')
                {
                    this.balanceKeyFrame[0] = resp;
                    cmd = this.balanceKeyFrame[0] + "*VALUE SET " + (this.Balance * 100.0);
                    GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                }
            }
            // A second pair of volume and balance keyframes sits at the clip end and holds the
            // same values as the start pair.
            offSec = ((offset + this.duration) / 30.0);
            if (this.audioTrack.VolumeChannel != null)
            {
                cmd = audioTrack.VolumeChannel + " ADD " + offSec;
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                if (resp.Length > 0 && resp[0] == '#')
                {
                    this.volumeKeyFrame[1] = resp;
                    cmd = this.volumeKeyFrame[1] + "*VALUE SET " + (this.Volume * 100.0);
                    GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                }
            }
            if (this.audioTrack.BalanceChannel != null)
            {
                cmd = audioTrack.BalanceChannel + " ADD " + offSec;
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                if (resp.Length > 0 && resp[0] == '#')
                {
                    this.balanceKeyFrame[1] = resp;
                    cmd = this.balanceKeyFrame[1] + "*VALUE SET " + (this.Balance * 100.0);
                    GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                }
            }
            // The end stop point is placed two frames after the clip ends, and the returned next
            // offset adds two more.
            offset += this.duration + 2;
            audioTrack.Director.AddEvent(this.EndStopPoint, GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT, (long) offset, 0L);

            var path = this.audioClip;
            // Relative clip names are resolved under Config.GalvavikDataRoot.
            if (!Path.IsPathRooted(this.audioClip))
            {
                path = Path.Combine(SELREFEN.I2.Util.Config.GalvavikDataRoot, this.audioClip);
            }

            // Only an existing file sets the clip name, the trim and Loaded. If the file is
            // missing, the keyframes and stop points above stay in place, Loaded stays false, and
            // the offset is still returned.
            if (File.Exists(path))
            {
                if (this.mode != 3)
                {
                    cmd = this.clipKeyFrame + "*CLIPNAME SET " + path;
                    GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                }

                // Clip trim in seconds: clipStart 15 and duration 90 give START 0.5 and END 3.5.
                cmd = this.clipKeyFrame + "*START SET " + (this.clipStart / 30.0);
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                cmd = this.clipKeyFrame + "*END SET " + ((this.clipStart + this.duration) / 30.0);
                resp = GalvavikConnection.Instance().SendGenericCmd(cmd, this.scene.ConnectionSessionId);
                this.loaded = true;
            }
            return offset + 2;
		}
		
        protected int StartFrame
        {
            get { return this.startFrame; }
        }
        protected int EndFrame 
        { 
            get { return this.endFrame; } 
        }
        protected int Track 
        { 
            get { return this.track; } 
        }
        public double Duration 
        { 
            get { return this.duration; } 
        }
        protected double ClipStart 
        { 
            get { return this.clipStart; } 
        }
        protected string StartStopPoint 
        { 
            get { return this.startStopPoint; } 
        }
        public string EndStopPoint 
        { 
            get { return this.endStopPoint; } 
        }
        protected double Volume 
        { 
            get { return this.volume; } 
        }
        public double InputVolume 
        { 
            get { return this.inputVolume; } 
        }
        protected double Balance 
        { 
            get { return this.balance; } 
        }
        /// <summary>
        /// Write-only; lets the owning scene be replaced, for example on a clone, which otherwise
        /// keeps the original's scene.
        /// </summary>
        public GalvavikScene ParentScene
        {
            set { this.scene = value; }
        }
        public bool Loaded
        {
            get { return loaded; }
        }

        public string ClipKeyFrame
        {
            get { return this.clipKeyFrame; }
        }
    }
}
