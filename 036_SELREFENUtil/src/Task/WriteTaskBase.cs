/*
 * Adds Write methods and an OnWrite event that gives handlers the chunk buffer along with the
 * offset and count of bytes just written. A handler that throws stops the task.
 */
using System;

namespace SELREFEN.Util.Task
{
	public abstract class WriteTaskBase : IOTaskBase
	{
		public event DataWritten OnWrite;

		public WriteTaskBase(int BufSize) : base(BufSize)
		{
		}

		public abstract bool Write(string[] data);
		public abstract bool Write(string s);

		protected void SignalWrite(int Offset, int NumWritten)
		{
			try 
			{
				if (OnWrite != null)
				{
					OnWrite(ref ChunkBuffer, Offset, NumWritten);
				}
			}
			catch(Exception e)
			{
				SignalException(e);
				Stop();
			}
		}
	}
}
