/*
 * Gives callers a disposable handle whose Dispose does nothing, so using blocks around it never
 * close the shared Board held by BoardInstance. Every instance method looks up
 * BoardInstance.Instance.TsiiBoard at call time and forwards to it. The implicit conversion
 * returns that same Board, so all SafeBoard objects act on one board.
 */
using System;
using SELREFEN.Tsii;

namespace SELREFEN.I2.Common
{
	/// <summary>
	/// Due to the I2 ouch, we must share the same board
	/// object for the entire application.  Wrapping in
	/// an IDisposable prevents us from closing it...
	/// </summary>
	public class SafeBoard : IDisposable
	{
		/// <summary>
		/// The Permissions argument is neither stored nor passed on; the shared board keeps the
		/// permissions BoardInstance created it with.
		/// </summary>
		public SafeBoard(Permissions p = Permissions.Status) {}

		public void Dispose() { }

		public static implicit operator Board(SafeBoard tb)
		{
			// Can return null when BoardInstance built no Board because Config.UseTsiiBoard is
			// false.
			return BoardInstance.Instance.TsiiBoard;
		}

		private static bool? useFilePlayer = null;
		public static bool UseFilePlayer
		{
			get
			{
				// The answer is cached after the first read: one BoardInfo is created and
				// disposed, and later reads return the stored value without asking the board
				// again.
				if (!useFilePlayer.HasValue)
				{
					using (var b = new BoardInfo(BoardInstance.Instance.TsiiBoard))
					{
						useFilePlayer = b.useFilePlayer();
					}
				}

				return useFilePlayer.Value;
			}
		}

		public void CancelTimeCode(VideoTimeCode tc, IntPtr handle, TimeSource tSrc)
		{
			BoardInstance.Instance.TsiiBoard.CancelTimeCode(tc, handle, tSrc);
		}

		public bool DownloadFirmware(string buff, uint offset, uint length)
		{
			return BoardInstance.Instance.TsiiBoard.DownloadFirmware(buff, offset, length);
		}

		public string GetFirmwareVersion()
		{
			return BoardInstance.Instance.TsiiBoard.GetFirmwareVersion();
		}

		public string GetHealth()
		{
			return BoardInstance.Instance.TsiiBoard.GetHealth();
		}

		public void ListenForHealthEvents(IntPtr handle)
		{
			BoardInstance.Instance.TsiiBoard.ListenForHealthEvents(handle);
		}

		public void PersistentConfigAdd(string key, string value)
		{
			BoardInstance.Instance.TsiiBoard.PersistentConfigAdd(key, value);
		}

		public void PersistentConfigComplete()
		{
			BoardInstance.Instance.TsiiBoard.PersistentConfigComplete();
		}

		public void PersistentConfigInit(string key, string value)
		{
			BoardInstance.Instance.TsiiBoard.PersistentConfigInit(key, value);
		}

		public void PersistentConfigRemove(string key, string value)
		{
			BoardInstance.Instance.TsiiBoard.PersistentConfigRemove(key, value);
		}

		public void PersistentConfigUpdate(string key, string value)
		{
			BoardInstance.Instance.TsiiBoard.PersistentConfigUpdate(key, value);
		}

		public void QueryPerformance(ref PerformanceStats ps)
		{
			BoardInstance.Instance.TsiiBoard.QueryPerformance(ref ps);
		}

		public PerformanceStats QueryPerformance()
		{
			// Builds a fresh PerformanceStats, lets the board fill it by ref, and returns it.
			PerformanceStats ps = new PerformanceStats();
			BoardInstance.Instance.TsiiBoard.QueryPerformance(ref ps);
			return ps;
		}

		public void QueryTimeCode(out VideoTimeCode galvavikTimeCode, out VideoTimeCode currentTimeCode)
		{
			// Both out values are assigned first because the board call takes them by ref, and C#
			// only allows assigned variables there.
			galvavikTimeCode = new VideoTimeCode();
			currentTimeCode = new VideoTimeCode();
			BoardInstance.Instance.TsiiBoard.QueryTimeCode(ref galvavikTimeCode, ref currentTimeCode);
		}

		public VideoTimeCode QueryCurrentTimeCode()
		{
			// Same query as QueryTimeCode, but the first time code is discarded and only the
			// current one is returned.
			VideoTimeCode galvavikTimecode = new VideoTimeCode();
			VideoTimeCode currentTimeCode = new VideoTimeCode();

			BoardInstance.Instance.TsiiBoard.QueryTimeCode(ref galvavikTimecode, ref currentTimeCode);

			return currentTimeCode;
		}

		public void SignalAtTimeCode(VideoTimeCode tc, IntPtr handle, TimeSource tSrc)
		{
			BoardInstance.Instance.TsiiBoard.SignalAtTimeCode(tc, handle, tSrc);
		}

		public void SignalInFrames(uint frames, IntPtr wh, TimeSource tSrc)
		{
			BoardInstance.Instance.TsiiBoard.SignalInFrames(frames, wh, tSrc);
		}

		public void UpdateTime(uint currTime, bool isDst)
		{
			BoardInstance.Instance.TsiiBoard.UpdateTime(currTime, isDst);
		}

		public bool UploadFirmware(string buff, uint offset, uint length)
		{
			return BoardInstance.Instance.TsiiBoard.UploadFirmware(buff, offset, length);
		}
	}
}
