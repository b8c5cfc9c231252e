/*
 * Buffers strings and writes them to a stream asynchronously in chunks, with at most one
 * BeginWrite outstanding at a time. Write appends under a lock and starts a write if none is
 * running. Each completion ends its write, raises OnWrite, and then either starts the next chunk
 * or clears WriteInProgress. Data is written only between Start and Stop, and Stop closes the
 * stream once.
 */
using System;
using System.IO;


namespace SELREFEN.Util.Task
{
    public class StreamWriteTask : WriteTaskBase
    {
        private Stream OutStream;
        private DocBuffer Buffer;
        private bool WriteInProgress;
        private bool Running;
        private bool ClosedStream = false;

        public StreamWriteTask(Stream s, int chunkSize, int maxBuffer)
            : base(chunkSize)
        {
            Description = String.Format("StreamWriteTask({0}, {1}, {2})", s, chunkSize, maxBuffer);

            OutStream = s;
            Buffer = new DocBuffer(maxBuffer);
        }

        public override void Start()
        {
            base.Start();
            Running = true;
            // Anything appended before Start is discarded here.
            Buffer.Clear();

            SignalStart();
        }

        public override void Stop()
        {
            base.Stop();

            // Running and ClosedStream are checked under the same lock that Write and the
            // completions use, so the stream is closed at most once.
            lock (this)
            {
                if (!Running)
                {
                    return;
                }

                Running = false;

                if (!ClosedStream)
                {
                    OutStream.Close();
                    OutStream.Dispose();
                    ClosedStream = true;
                }


                SignalStop();
            }
        }

        public override bool Write(string[] data)
        {
            lock (this)
            {
                foreach (string s in data)
                {
                    // On the first string the buffer rejects, this returns false. Strings appended
                    // before it stay buffered, and this call starts no write.
                    if (!Buffer.Append(s))
                    {
                        return false;
                    }
                }

                if (!WriteInProgress)
                {
                    StartWrite();
                }

                return true;
            }
        }

        public override bool Write(string s)
        {
            lock (this)
            {
                if (!Buffer.Append(s))
                {
                    return false;
                }

                if (!WriteInProgress)
                {
                    StartWrite();
                }

                return true;
            }
        }

        private void StartWrite()
        {
            // Before Start or after Stop, data stays in the buffer and WriteInProgress stays
            // false, so a later Write tries again.
            if (!Running)
            {
                return;
            }

            WriteInProgress = true;
            int NumToWrite = Buffer.Drain(ref ChunkBuffer);

            try
            {
                // The byte count is passed as the async state so that OnWriteComplete can report
                // it.
                OutStream.BeginWrite(ChunkBuffer, 0, NumToWrite, new AsyncCallback(OnWriteComplete), NumToWrite);
            }
            catch (ObjectDisposedException)
            {

            }
            catch (Exception e)
            {
                SignalException(e);
                Stop();
            }
        }

        private void OnWriteComplete(IAsyncResult result)
        {
            int NumWritten = (int)result.AsyncState;
            try
            {
                OutStream.EndWrite(result);
            }
            catch (ObjectDisposedException)
            {
                // If the stream has been disposed, for example after Stop closes it, the write
                // chain ends silently.
                return;
            }
            catch (Exception e)
            {
                SignalException(e);
                Stop();
                return;
            }

            SignalWrite(0, NumWritten);

            lock (this)
            {
                if (Buffer.Length > 0)
                {
                    StartWrite();
                }
                else
                {
                    WriteInProgress = false;
                }
            }
        }
    }
}
