/*
 * Base for I/O tasks that owns one reusable chunk buffer, sized at construction, and a Closed
 * event.
 */
using System;

namespace SELREFEN.Util.Task
{
	public abstract class IOTaskBase : AbstractTask
	{
		public delegate void DataRead(ref byte[] InputBytes, int NumRead);

		public delegate void DataWritten(ref byte[] OutpuBytes, int Offset, int NumWritten);

		public delegate void Closed(IOTaskBase aio);

		public event Closed OnClosed;

		protected byte[] ChunkBuffer;

		public IOTaskBase(int ChunkSize) : base()
		{
			// A size of zero or less throws.
			if (ChunkSize <= 0)
			{
				throw new ArgumentException("BufSize must be > 0, fool");
			}
			ChunkBuffer = new byte[ChunkSize];
		}

		protected void SignalClose()
		{
			try
			{
				if (OnClosed != null)
				{
					OnClosed(this);
				}
			}
			catch(Exception e)
			{
				// A handler that throws is reported through Exception, and the task is then
				// stopped.
				SignalException(e);
				Stop();
			}
		}
	}
}
