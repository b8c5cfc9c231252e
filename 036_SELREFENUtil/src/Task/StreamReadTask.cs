/*
 * Reads a stream in chunks through chained asynchronous reads: Start issues BeginRead, and
 * ReadComplete hands each filled chunk to OnRead handlers and issues the next read, until end of
 * stream, an error or Stop. The running, needStop and open flags are shared between a caller's
 * Stop and the callback thread and are changed under lock(this). doStop closes the stream if still
 * open, resets the flags and signals stop. CreateWithReader wires a task to a ChunkReader that
 * splits the bytes on a separator.
 */
using System;

namespace SELREFEN.Util.Task
{
    public class StreamReadTask : ReadTaskBase
    {
        private bool running = false;
        private bool needStop = false;
        private bool open = false;
        private System.IO.Stream stream;

        public StreamReadTask(System.IO.Stream s,
            int chunkSize)
            :
            base(chunkSize)
        {
            Description = String.Format("StreamReadTask({0}, {1})", s, chunkSize);
            stream = s;
            open = true;
        }

        // Override Start
        public override void Start()
        {
            // Call Parent Start Routine
            base.Start();

            // Signal that we are starting
            running = true;
            SignalStart();

            // Perform Stream Read
            StartRead();
        }

        // Override Stop
        public override void Stop()
        {
            // Call Parent Stop Routine
            base.Stop();
            
            // Stop only closes the stream; the pending read then completes, ReadComplete sees
            // needStop and finishes through doStop. Clearing open here keeps doStop from closing
            // it again.
            lock (this)
            {
                // See if we are in the process of running
                if (running)
                {
                    // Indicate we want to stop
                    needStop = true;

                    // Check also to see if the stream is open
                    if (open)
                    {
                        // If so, then signal close and close it
                        open = false;
                        stream.Close();
                        SignalClose();
                    }
                }
            }
        }

        /// <summary>
        /// Every chunk read is fed to a new ChunkReader's Ingest, which raises p for each piece it
        /// splits out on the separator.
        /// </summary>
        public static StreamReadTask CreateWithReader(System.IO.Stream s, int iSize, ChunkReader.ChunkProcessor p, string separator, bool keepSeparator)
        {
            StreamReadTask rt = new StreamReadTask(s, iSize);

            ChunkReader rdr = new ChunkReader(separator, keepSeparator);
            rdr.ChunkReceived += p;

            rt.OnRead += new DataRead(rdr.Ingest);
            return rt;
        }

        private void StartRead()
        {
            try
            {
                stream.BeginRead(ChunkBuffer, 0, ChunkBuffer.Length,
                    new AsyncCallback(ReadComplete), null);
            }
            catch (System.ObjectDisposedException)
            {
                lock (this)
                {
                    doStop();
                }
            }
            catch (Exception e)
            {
                SignalException(e);
                lock (this)
                {
                    doStop();
                }
            }
        }

        private void ReadComplete(IAsyncResult res)
        {
            int numRead = 0;

            try
            {
                // An ObjectDisposedException leaves numRead at 0, so the code below treats it as
                // end of stream.
                numRead = stream.EndRead(res);
            }
            catch (System.ObjectDisposedException) { }
            catch (Exception e)
            {
                SignalException(e);
                lock (this)
                {
                    doStop();
                }
                return;
            }

            lock (this)
            {
                // Checked under the lock before any data is delivered, so no chunk is handed on
                // once Stop has been requested.
                if (needStop)
                {
                    doStop();
                    return;
                }
                else if (numRead == 0)
                {
                    // End of stream
                    doStop();
                    return;
                }
            }

            // Handlers run outside the lock, so Stop can take the lock while a chunk is being
            // processed.
            SignalRead(numRead);

            // The next read is issued only after handlers return, so ChunkBuffer is not
            // overwritten while they use it.
            StartRead();
        }

        /// <summary>
        /// Callers hold lock(this). Close errors are swallowed so the flags are still reset and
        /// SignalStop still fires; SignalClose, here or in Stop, is guarded by open and fires at
        /// most once.
        /// </summary>
        private void doStop()
        {
            try
            {
                if (open)
                {
                    open = false;
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                    SignalClose();
                }
            }
            catch { }
            // Indicate are stopped
            running = false;
            needStop = false;

            // And signal stop
            SignalStop();
        }
    }
}
