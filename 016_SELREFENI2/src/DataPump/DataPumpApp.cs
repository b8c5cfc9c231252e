/*
 * Hosts the pump: Setup builds a file source and a sink, starts a DataPumpTask, then starts a WCF
 * service whose calls land in EnqueueFile and DequeueFile. Those two methods feed static
 * collections that the task's threads drain through WaitForFile and WaitForFlush. Each collection
 * is guarded by a lock on itself, and a semaphore counts one signal per added item plus the extra
 * signals from WakeWaiters. Setup must have run before any static member is used, because it
 * creates the collections, the semaphores and the task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using SELREFEN.I2.DataPump.DataSinks;
using SELREFEN.I2.DataPump.DataSources;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.DataPump
{
	public class DataPumpApp : I2App
	{
		private WCFTask wcf;

		/// <summary>
		/// Static so the static wait methods can read its stop flag and call its Flush.
		/// </summary>
		private static DataPumpTask dptask;

		private static Dictionary<ulong, string> filesToSend;
		private static Queue<string> filesToAbort;
		private static Semaphore enqueueFileSema4;
		private static Semaphore dequeueFileSema4;

		public static void Trace(string msg)
		{
			System.Diagnostics.Trace.WriteLine("DataPump: " + msg);
		}

		public static void EnqueueFile(string fileName, ulong id)
		{
			Log.Info("DataPump.EnqueueFile('{0}', Id={1})", fileName, id);
			lock (filesToSend)
			{
				// A duplicate id is only logged: the queued name is kept and no semaphore signal
				// is given, so each queued entry has exactly one signal.
				if (!filesToSend.ContainsKey(id))
				{
					filesToSend.Add(id, fileName);
					enqueueFileSema4.Release();
				}
				else
				{
					Log.Error("file with id {0}, already exists in send Q (q file={1}) (requested file={2})", id, filesToSend[id], fileName);
				}
			}
		}

		public static void DequeueFile(string fileName)
		{
			Log.Info("DataPump.DequeueFile('{0}')", fileName);
			lock (filesToAbort)
			{
				filesToAbort.Enqueue(fileName);
				dequeueFileSema4.Release();
			}
		}


		public struct FileNameEntry
		{
			public readonly string FileName;
			public readonly ulong Id;

			public FileNameEntry(ulong id, string filename)
			{
				Id = id;
				FileName = filename;
			}
		}

		/// <summary>
		/// Returns an entry with an empty name and id 0 once stop is called. A wake-up can find the
		/// dictionary empty, for example after WaitForFlush removed a queued file without taking
		/// its signal, or after WakeWaiters. The loop then rechecks the stop flag and waits again.
		/// </summary>
		public static FileNameEntry WaitForFile()
		{
			var filename = string.Empty;
			ulong id = 0;
			while (string.IsNullOrEmpty(filename) && !dptask.IsStopCalled)
			{
				enqueueFileSema4.WaitOne();
				lock (filesToSend)
				{
					if (filesToSend.Count > 0)
					{
						var kv = filesToSend.First();
						filename = kv.Value;
						id = kv.Key;
						filesToSend.Remove(kv.Key);
					}
				}
			}
			return new FileNameEntry(id, filename);
		}

		public static string WaitForFlush()
		{
			var filename=string.Empty;
			while (string.IsNullOrEmpty(filename) && !dptask.IsStopCalled)
			{
				dequeueFileSema4.WaitOne();
				// Locks filesToSend before filesToAbort, so a flush that misses the current file
				// can also drop the same name from the send queue.
				lock (filesToSend)
				{ 
					lock (filesToAbort)
					{
						if (filesToAbort.Count > 0)
						{
							var fname = filesToAbort.Dequeue();
							// True only when the name is the file being read right now; otherwise
							// the name may still be waiting in filesToSend.
							var successfulFlushOccurred = dptask.Flush(fname);

							if (!successfulFlushOccurred && filesToSend.ContainsValue(fname))
							{
								// Since it's in the send queue, remove it
								filesToSend.Remove(filesToSend.First(f => f.Value == fname).Key);
							}

							filename = fname;
						}
					}
				}
			}

			return filename;
		}

		/// <summary>
		/// Wakes the threads waiting for a file or a flush, so that they see the task stop.
		/// </summary>
		public static void WakeWaiters()
		{
			enqueueFileSema4.Release();
			dequeueFileSema4.Release();
		}

		protected override void Setup (string[] args)
		{
			LogFileName = "DataPump";
			RemotingPort = "13002";

			base.Setup (args);

			// Created before the task starts, because its threads call WaitForFile and
			// WaitForFlush at once.
			dequeueFileSema4 = new Semaphore (0, int.MaxValue);
			enqueueFileSema4 = new Semaphore (0, int.MaxValue);

			filesToSend = new Dictionary<ulong, string> ();
			filesToAbort = new Queue<string> ();

			IDataSource source = new FileDataSource () { BlockSize = 8387996 };
			source.Setup ();

			IDataSink sink = SelectDataSink ();
			if (sink == null)
			{
				Log.Info ("using to NullDataSink");
				sink = new NullDataSink ();
			}

			dptask = new DataPumpTask { Source = source, Sink = sink };
			TaskManager.StartTask (dptask);

			// TimeSpan.MaxValue keeps idle client sessions from being closed by the binding's
			// receive timeout.
			var binding = new NetTcpBinding { ReceiveTimeout = TimeSpan.MaxValue };
			wcf = new WCFTask (typeof (SELREFEN.I2.DataPump.WCF.DataPumpWCFService), typeof(IDataPump), I2.Util.Config.DataPump.RemotingUri, binding);
			TaskManager.StartTask (wcf);
		}

		private const bool UseT2Sink = true;
		private const int MaxConnectAttemptsT2Sink = 3; 
		/// <summary>
		/// Tries up to MaxConnectAttemptsT2Sink (3) times and pauses 2 ms after each failed Setup.
		/// The file-player sink is picked when SafeBoard.UseFilePlayer is set, otherwise the
		/// offline-decoder sink. Returns null when every attempt throws, and Setup then falls back
		/// to NullDataSink.
		/// </summary>
		private static IDataSink SelectDataSink()
		{
			IDataSink sink = null;

			for (var i = 0; i < MaxConnectAttemptsT2Sink; i++)
			{
				try
				{
					Log.Info("Connecting to T2 card - " + (SELREFEN.I2.Common.SafeBoard.UseFilePlayer ? "file player" : "offline decoder"));
					IDataSink snk;
					if (SELREFEN.I2.Common.SafeBoard.UseFilePlayer)
					{
						snk = new T2FilePlayerSink();
					}
					else
					{
						snk = new T2DataSink();
					}
					snk.Setup();
					sink = snk;
				}
				catch (Exception e)
				{
					Log.Error("Failed to connect to T2 card:\n {0}", e);
					Thread.Sleep(2);
					continue;
				}

				break;
			}

			return sink;
		}
	}
}
