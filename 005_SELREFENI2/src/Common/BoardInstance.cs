/*
 * Keeps one process-wide BoardInstance, created lazily under a lock with a second null check
 * inside it, that exposes the Board held in the static _board field. DisposeInstance clears the
 * instance atomically, so the next Instance read builds a new one. _board is never reset, so that
 * new instance reuses the same Board.
 */
using System;
using System.Threading;
using SELREFEN.I2.Util;
using SELREFEN.Tsii;
using SELREFEN.Util;

namespace SELREFEN.I2.Common
{
	// this is needed for FilePlayer <==> Board because there is no IDisposable bridge
	// that we know and love from the C# world.
	public class BoardInstance : Disposable
	{
		private static readonly object SyncRoot = new object();

		private static BoardInstance _instance = null;
		private static Board _board = null;

		public static BoardInstance Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (SyncRoot)
					{
						if (_instance == null)
						{
							_instance = new BoardInstance();
						}
					}
				}
				return _instance;
			}
		}

		public static void DisposeInstance()
		{
			BoardInstance conn = Interlocked.Exchange(ref _instance, null);
            if (conn != null)
			{
                conn.Dispose();
			}
		}

		public Board TsiiBoard { get; private set; }

		private BoardInstance()
		{
			if (Config.UseTsiiBoard)
			{
				if (_board == null)
				{
					_board = new Board(default(Permissions));
				}
			}
			// When Config.UseTsiiBoard is false and no Board was ever made, TsiiBoard is null.
			TsiiBoard = _board;
		}

		protected override void DisposeManaged()
		{
			TsiiBoard = null;
		}
	}
}
