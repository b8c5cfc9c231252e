using System;
using System.Data.OleDb;
using System.ServiceModel;
using SELREFEN.Util ;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.Logging ;
using SELREFEN.I2.Common;

namespace SELREFEN.I2.Util
{
	/// Helper class to interact with the I2 Data Pump
	/// .
	public class DataPumpInterface 
	{

		/// <summary>
		/// Decoder VPID/APID used when forcing the switch back to the online input.
		/// </summary>
		private const int OnlineVpid = 208;
		private const int OnlineApid = 210;

		/// <summary>
		/// Last-resort playout PIDs when neither the caller nor Config supplies a non-negative PID.
		/// </summary>
		private const int OfflineVpid = 841;
		private const int OfflineApid = 842;

		/// <summary>
		/// Cast to Tsii.InputSource for the flush; the flush PIDs are both zero.
		/// </summary>
		private const int FlushInputSource = 4;  //ISRC_FLUSH;
		private const int FlushVpid = 0;
		private const int FlushApid = 0;
		/// <summary>
		/// Key under which a cached DataPump proxy lives in the job queue properties, shared across
		/// calls with the same context.
		/// </summary>
		private const string DpPropName = "RunCopysplitJob.DataPump";

		/// <summary>
		/// Enqueues a file on a DataPump reached by URI. A fresh channel is built on every call and
		/// the proxy is not cached.
		/// </summary>
		public void LoadCopySplit(string uri, string movie)
		{
			WCF.IDataPump dp = this.GetDataPumpByUri(uri);
			if (dp != null)
			{
				string movieFile = movie;

				// if the movie is not full path, use our conventions
				if (!System.IO.Path.IsPathRooted(movieFile)) {
					movieFile = GetMovieFileName(movie);
				}

				// Use the ticks as a unique ID
				long id = System.DateTime.UtcNow.Ticks;

				Log.Info("Enqueing TEST file {0}, id = {1}", movieFile, id);
				// The positive tick count is reinterpreted as ulong, so this ID never fits the
				// uint IDs used by the switcher.
				dp.EnqueueFile(movieFile, (ulong) id);
			}
		}

		/// <summary>
		/// Job-driven enqueue. Failures are written to the ad audit record for this id rather than
		/// thrown.
		/// </summary>
		public void LoadCopySplit(SELREFEN.Util.JobProcessor.JobContext context, string movie, string id)
		{
			WCF.IDataPump dp = this.GetDataPump(context);
			try
			{
				if (dp != null) {
					string movieFile = movie;

					// if the movie is not full path, use our conventions
					if (!System.IO.Path.IsPathRooted(movieFile)) {
						movieFile = GetMovieFileName(movie);
					}
					// convert switcher file Id from string to uint
					uint fileId; 
					// A non-numeric or out-of-range id leaves fileId at 0, and the file is still
					// enqueued.
					uint.TryParse(id, out fileId);

					Log.Info("Enqueing file {0}, fileId = {1}", movieFile, fileId);
					dp.EnqueueFile(movieFile, fileId);
				} else {
					AdAuditRecord.LogEvent(id, false,  "LoadCopySplit: DataPump not available.");
				}
			}
			catch (Exception e)
			{
				string message = "LoadCopySplit: " + e.Message;
				AdAuditRecord.LogEvent(id, false, message );
				Log.Error("Exception in LoadCopySplit: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Reuses the proxy cached in the context unless its channel is faulted or closed, which
		/// would fail every later call. A missing entry also builds a new proxy.
		/// </summary>
		public WCF.IDataPump GetDataPump(JobContext context)
		{
			object o;

			if (context.QueueProperties.TryGetValue(DpPropName, out o))
			{
				// See if the proxy is valid
				IContextChannel co = o as IContextChannel;
				if (co != null)
				{
					if (co.State == CommunicationState.Faulted || co.State == CommunicationState.Closed)
						return GenerateProxy(context);
				}

				// A cached object that is not an IContextChannel is returned without a state
				// check.
				return (WCF.IDataPump)o;
			}
			else 
			{
				return GenerateProxy(context);
			}
		}

		public WCF.IDataPump GetDataPumpByUri(string uri)
		{
			ChannelFactory<WCF.IDataPump> cf = new ChannelFactory<WCF.IDataPump> (new System.ServiceModel.NetTcpBinding(), uri);
			return cf.CreateChannel();
		}

		private static WCF.IDataPump GenerateProxy(JobContext context)
		{
			Log.Info("establishing connection to DataPump...");
			// Always targets the configured DataPump URI over NetTcpBinding, then caches the proxy
			// for later calls on this context.
			ChannelFactory<WCF.IDataPump> cf = new ChannelFactory<WCF.IDataPump> (new NetTcpBinding(), Config.DataPump.RemotingUri);
			WCF.IDataPump proxy = cf.CreateChannel();
			context.QueueProperties[DpPropName] = proxy;
			return proxy;

		}

		/// <summary>
		/// Select 'online' input to playback the copysplit for the loaded ad.
		/// Input is switched after a brief delay to allow DP some time to load.
		/// Also enqueues the next ad.
		/// .</summary>
		/// <param name="context"> JobContext for this RemoteRunner runnable.
		/// </param>
		/// <param name="startTimeParameter">StartTime of the ad, UtcTime in mm/dd/yyyy HH:mm:ss format 
		/// .</param>
		/// <param name="startFrame"> Starting frame (limited to frames in 00:00:00)
		/// .	
		/// </param>
		/// <param name="durationSeconds"> Ad duration in seconds (DP clock starts at 0)
		/// .	
		/// </param>
		/// <param name="durationFrames"> Ad duration frames ((DP clock starts at 0)
		/// .	
		/// </param>
		/// <param name="loadFileId"> The 32 bit ID of the ad file loaded in the data pump
		/// .	
		/// </param>
		/// <param name="videoPid"> The VPID of the ad contents to be played
		/// .	
		/// </param>
		/// <param name="audioPid"> The APID of the ad contents to be played
		/// .	
		/// </param>
		public void SetupInputSwitch(JobContext context, string startTimeParameter,
			int startFrame, int durationSeconds, int durationFrames, string loadFileId, long videoPid = -1, long audioPid = -1)
		{

			try {	
				// With no start time the switch is scheduled 500 ms ahead. A parsed time is used
				// as given, with no conversion to UTC.
				DateTime startTime = System.String.IsNullOrEmpty(startTimeParameter)
					? DateTime.UtcNow + TimeSpan.FromMilliseconds(500)
					: DateTime.Parse(startTimeParameter);
				Tsii.VideoTimeCode switchStartTimeCode = new Tsii.VideoTimeCode();
				switchStartTimeCode.hour = (byte)startTime.Hour;
				switchStartTimeCode.minute = (byte)startTime.Minute;
				switchStartTimeCode.second = (byte)startTime.Second;
				// startFrame is expected to be 0..29 at 30 fps, because the byte cast does not
				// wrap it into range.
				switchStartTimeCode.frame = (byte)startFrame;
				
				// calculate end of copysplit time code
				DateTime switchEndtime = startTime + TimeSpan.FromSeconds(durationSeconds);
				// Frame overflow is carried into seconds. For example startFrame 20 plus
				// durationFrames 25 adds 1.5 s, leaving end frame 15. The time code then drops the
				// fractional half second, so the end lands at second +1, frame 15.
				switchEndtime = switchEndtime.AddSeconds((startFrame + durationFrames)/30.0);
				int switchEndFrames = (startFrame + durationFrames) % 30;
				
				Tsii.VideoTimeCode switchEndTimeCode = new Tsii.VideoTimeCode();
				switchEndTimeCode.hour = (byte)switchEndtime.Hour;
				switchEndTimeCode.minute = (byte)switchEndtime.Minute;
				switchEndTimeCode.second = (byte)switchEndtime.Second;
				switchEndTimeCode.frame = (byte)switchEndFrames;

				// determine the vid and aud IDs to be played out
				if (videoPid < 0) {
					videoPid = Config.DefaultVideoPid;
					if (videoPid < 0) {
						videoPid = OfflineVpid;
					}
				}
			
				if (audioPid < 0) {
					audioPid = Config.DefaultAudioPid;
					if (audioPid < 0) {
						audioPid = OfflineApid;
					}
				}
				
				Log.Info("switch input src to offline decoder @ {0}.{1} thru {2}.{3} for {4}",
					startTime.ToString("MM/dd/yyyy HH:mm:ss"), startFrame,
					switchEndtime.ToString("MM/dd/yyyy HH:mm:ss"), switchEndFrames,
					loadFileId);
				
				// Setup the input switch
				using (SafeBoard board = new SafeBoard(Tsii.Permissions.Control))
				using (Tsii.Switcher switcher = new Tsii.Switcher(board, Tsii.Permissions.Control)) {
					// convert switcher file Id from string to uint
					uint fileId; 
					// An unparsable loadFileId switches to file ID 0.
					uint.TryParse(loadFileId, out fileId);
					switcher.SwitchInputById(switchStartTimeCode, switchEndTimeCode, 
						Tsii.InputSource.OfflineDecoder, 
						(uint)videoPid, (uint)audioPid,
						fileId);
				}
				// A success entry is logged only after the switcher call returned without
				// throwing.
				AdAuditRecord.LogEvent(loadFileId, true, "" );
			} catch (Exception e) {
				Log.Error("Exception switching input src: {0}", e.ToString());
				string message = "Exception switching input src: " + e.Message;
				AdAuditRecord.LogEvent(loadFileId, false, message );
			}
        }

		public void ForceInputSwitch()
		{
			Log.Info("forcing input src to online decoder now");
			// Immediate permission here and in the flush, unlike the scheduled switch, which opens
			// the board with Control.
			using (SafeBoard board = new SafeBoard(Tsii.Permissions.Immediate))
			using (Tsii.Switcher switcher = new Tsii.Switcher(board, Tsii.Permissions.Control))
			{
				switcher.ForceSwitch(Tsii.InputSource.OnlineDecoder,
					OnlineVpid, OnlineApid);
			}
		}
		
		public void FlushInputSwitch()
		{
			Log.Info("flushing input src");
			using (SafeBoard board = new SafeBoard(Tsii.Permissions.Immediate))
			using (Tsii.Switcher switcher = new Tsii.Switcher(board, Tsii.Permissions.Control))
			{
				switcher.ForceSwitch((Tsii.InputSource)FlushInputSource,
					FlushVpid, FlushApid);
			}		
		}
		
		/// <summary>
		/// Obtain the file path for a local movie that follows offline playout
		/// input switch conventions, which insert the vizdata root path between
		/// the drive letter and the relative file path.
		/// Leave the movie path unchnaged if it is already a full path.
		/// .</summary>
		public static string GetMovieFileName(string movie)
		{
			//NOTE: voids use of VideoPathRoot, which may have been set to a UNC share
			return System.IO.Path.Combine( Config.GalvavikDataRoot, movie);
		}
	

	}
}
