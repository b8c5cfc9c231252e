/*
 * Adds a read event to IOTaskBase: subclasses call SignalRead after filling ChunkBuffer, and any
 * handler exception is reported and stops the task.
 */
using System;
using SELREFEN.Util.Task;

namespace SELREFEN.Util.Task
{
    public abstract class ReadTaskBase : IOTaskBase
    {
        public ReadTaskBase(int BufSize)
            :
            base(BufSize)
        {
        }

        public event DataRead OnRead;

        protected void SignalRead(int NumRead)
        {
            try
            {
                if ((OnRead != null))
                {
                    // Handlers receive the shared buffer by reference along with the count of
                    // valid leading bytes.
                    OnRead(ref ChunkBuffer, NumRead);
                }
            }
            catch (Exception e)
            {
                SignalException(e);
                Stop();
            }
        }
    }
}
