/*
 * Moves data from Source to Sink on a worker thread while a second thread serves flush requests
 * from DataPumpApp.WaitForFlush. For a file source each write runs as a separate Task watched by a
 * one-shot timer of AbortPumpBlockSecs seconds. If the write is still running when the timer
 * fires, it queues the current file name through DataPumpApp.DequeueFile, and the flush thread
 * then resets the source and flushes the input switch. Either thread sets taskStopEvent on
 * leaving, which is what Stop waits for.
 */
using System;
using System.Threading;

using SELREFEN.I2.DataPump.DataSources;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using System.Threading.Tasks;
using System.Timers;


namespace SELREFEN.I2.DataPump
{
	class DataPumpTask : AbstractTask
	{
		private readonly AutoResetEvent taskStopEvent = new AutoResetEvent(false);

		public IDataSource Source
		{
			get;
			set;
		}

		public IDataSink Sink
		{
			get;
			set;
		}

		public override void Start ()
		{
			base.Start ();
			SignalStart ();
			new Thread (ThreadProc).Start ();
			new Thread (FlushProc).Start ();
		}

		/// <summary>
		/// Forces the input switch, then sets the stop flag and wakes both waiting threads so they
		/// can leave their loops; WaitOne returns once either thread has set taskStopEvent.
		/// </summary>
		public override void Stop()
		{
			Log.Info("DataPump shutdown detected. Switching back to online decoder now.");
			var dpif = new DataPumpInterface();
			dpif.ForceInputSwitch();
			base.Stop();
			DataPumpApp.WakeWaiters();
			taskStopEvent.WaitOne();
		}

		/// <summary>
		/// Acts only when the name equals the source's current Filename, compared case-sensitively.
		/// The file is reset even if the switch flush then throws, and in that case false is
		/// returned.
		/// </summary>
		public bool Flush(string targetFilename)
		{
			var successfulFlushOccurred = false;

			var fileSource = Source as FileDataSource;
			if (fileSource != null)
			{
				if (String.Compare(targetFilename, fileSource.Filename, false) == 0)
				{
					fileSource.ResetFile();
					try
					{
						var dpif = new DataPumpInterface();
						dpif.FlushInputSwitch();
						successfulFlushOccurred = true ;
					}
					catch(Exception e)
					{
						Log.Error("DataPumpTask.Flush - {0}", e.Message);
					}
				}
			}

			return successfulFlushOccurred;
		}

		private void FlushProc()
		{
			try
			{
				while (!IsStopCalled)
				{
					DataPumpApp.Trace ("Wait for Flush");
					var fname = DataPumpApp.WaitForFlush();
					Log.Info ("flushed source file: {0}", fname);
				}
			}
			catch (Exception e)
			{
				Log.Error ("DataPumpTask:FlushProc {0}", e.InnerException);
			}
			finally
			{
				SignalStop ();
				taskStopEvent.Set ();
			}
		}

		private void FlushWriteTimerElapsed(object sender, ElapsedEventArgs e)
		{
			var fDataSource = Source as FileDataSource;
			if (fDataSource != null)
			{
				Log.Warning("DataPump: Flushing File - {0}", fDataSource.Filename);
				DataPumpApp.DequeueFile(fDataSource.Filename);
			}
		}

		private void ThreadProc ()
		{
			var fDataSource = Source as FileDataSource;
			// Interval in ms, so an AbortPumpBlockSecs of 5 gives 5000. With AutoReset false there
			// is at most one flush request per write.
			var flushTimer = new System.Timers.Timer { Enabled = false, Interval = I2.Util.Config.AbortPumpBlockSecs * 1000, AutoReset=false };
			flushTimer.Elapsed += new ElapsedEventHandler(FlushWriteTimerElapsed);


			try
			{
				while (!IsStopCalled)
				{
					DataPumpApp.Trace ("Read source");
					var data = Source.ReadData ();
					// Null comes back on stop or when a file could not be read, so nothing is
					// written.
					if (data == null)
					{
						flushTimer.Enabled = false;
						continue;
					}

					DataPumpApp.Trace ("Write data");
					if (fDataSource == null)
					{ 
						Sink.WriteData (data.Id, data.Bytes);
					}
					else
					{
						var t = Task.Factory.StartNew(() => {
							Sink.WriteData(data.Id, data.Bytes);
						});

						flushTimer.Enabled = true;
						t.Wait ();
						flushTimer.Enabled = false;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error ("DataPumpTask:ThreadProc {0}", e.InnerException);
			}
			finally
			{
				flushTimer.Enabled = false;
				SignalStop ();
				taskStopEvent.Set ();
			}
		}
	}
}
