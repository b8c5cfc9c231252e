/*
 * Runs asynchronous reads and writes on one socket and closes it once. Reads keep a single receive
 * outstanding: each completion raises OnRead with the received bytes and then starts the next
 * receive. Sends queue strings in a DocBuffer, and one write chain at a time drains the buffer
 * into the output array, re-sending until the socket has taken every byte, then draining again if
 * more was queued. Closing waits up to ten seconds for queued output before closing the socket and
 * raising OnClosed and SignalStop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace SELREFEN.Util.Task
{
    public class SocketIOTask : DisposableAbstractTask
    {

        public delegate void DataRead(ref byte[] BytesRead, int NumRead);
        public delegate void DataWritten(ref byte[] BytesWritten, int Offset, int NumWritten);
        public delegate void RemoteClosed(IPEndPoint local, IPEndPoint remote);
        public event DataWritten OnWrite;
        public event DataRead OnRead;
        public event RemoteClosed OnClosed;

        public IPEndPoint RemoteEndPoint;
        public IPEndPoint LocalEndPoint;

        private byte[] inputBytes;
        private byte[] outputBytes;
        [DisposableItem]
        public Socket dsocket;

        private bool hasClosed;

        DocBuffer buff;
        bool WriteInProgress;
        int WriteOffset;
        bool deferClose;
        Timer closeTimer;

        /// <summary>
        /// A size of zero or less turns that direction off: without an input array StartIO does
        /// nothing, and without an output array Send returns false. MaxOutputBuffer is passed to
        /// the DocBuffer that queues outgoing text.
        /// </summary>
        public SocketIOTask(Socket sock, int iSize, int oSize, int MaxOutputBuffer)
        {
            if (iSize > 0)
                inputBytes = new byte[iSize];
            if (oSize > 0)
            {
                outputBytes = new byte[oSize];

                buff = new DocBuffer(MaxOutputBuffer);
            }

            dsocket = sock;
            if (dsocket.Connected)
                RemoteEndPoint = (IPEndPoint)dsocket.RemoteEndPoint;
            LocalEndPoint = (IPEndPoint)dsocket.LocalEndPoint;

            Description = string.Format("SocketIOTask(H:{0} - [{1}, {2}], {3}, {4}, {5})",
                sock.Handle,
                RemoteEndPoint != null ? RemoteEndPoint.ToString() : "",
                LocalEndPoint.ToString(),
                iSize,
                oSize,
                MaxOutputBuffer
            );
        }

        public override void Start()
        {
            SignalStart();
            StartIO();
        }

        public override void Stop()
        {
            base.Stop();
            this.Close();
        }

        /// <summary>
        /// Feeds every read into a new ChunkReader built from separator and keepSeparator, and
        /// forwards that reader's ChunkReceived event to p.
        /// </summary>
        public static SocketIOTask CreateWithReader(Socket s, int iSize, int oSize, int MaxOutputBuffer,
            ChunkReader.ChunkProcessor p, string separator, bool keepSeparator)
        {
            ChunkReader reader = new ChunkReader(separator, keepSeparator);
            SocketIOTask tmp = new SocketIOTask(s, iSize, oSize, MaxOutputBuffer);
            tmp.OnRead += reader.Ingest;
            reader.ChunkReceived += p;
            return tmp;
        }

        public void Close()
        {
            this.doClose();
        }

        /// <summary>
        /// Returns false without queuing anything when there is no output array or a close is
        /// pending. If Append fails for one string, the strings before it stay queued, and this
        /// call starts no write.
        /// </summary>
        public bool Send(string[] data)
        {
            if (outputBytes == null)
                return false;

            if (deferClose)
                return false;

            // The lock guards the buffer and WriteInProgress, so only one write chain runs, and
            // text appended during a write is picked up when that write finishes.
            lock (this)
            {
                foreach (string v in data)
                {
                    if (buff.Append(v) == false)
                        return false;
                }

                if (WriteInProgress == false)
                    StartWrite();
            }

            return true;
        }

        public bool Send(string s)
        {
            if (outputBytes == null)
                return false;

            if (deferClose)
                return false;

            lock (this)
            {
                if (buff.Append(s) == false)
                    return false;

                if (WriteInProgress == false)
                    StartWrite();
            }

            return true;
        }

        /// <summary>
        /// Always called with the lock held. The drained byte count is passed as the async state,
        /// so the completion knows how many bytes this send asked for.
        /// </summary>
        private void StartWrite()
        {
            WriteInProgress = true;
            WriteOffset = 0;
            int n = buff.Drain(ref outputBytes);
            try
            {
                dsocket.BeginSend(
                    outputBytes, 0, n, SocketFlags.None,
                    new AsyncCallback(this.OnWriteComplete),
                    n);
            }
            catch (ObjectDisposedException)
            {
                return; // Our object does not exist anymore, the socket was closed
            }
            catch (Exception e)
            {
                SignalException(e);
                Close();
            }
        }

        private void OnWriteComplete(IAsyncResult result)
        {
            int want = (int)result.AsyncState;
            int did = 0;
            try
            {
                did = dsocket.EndSend(result);
            }
            catch (ObjectDisposedException)
            {
                return; // Our object does not exist anymore, the socket was closed
            }
            catch (Exception e)
            {
                SignalException(e);
                Close();
                return;
            }
            if (did <= 0)
            {
                doClose();
                return;
            }

            // Example: 100 bytes are drained and 60 are sent, so OnWrite gets offset 0 for 60
            // bytes and the last 40 are sent from offset 60. When those 40 complete, remaining is
            // 0 and the buffer is checked again.
            int remaining = want - did;

            // OnWrite gets the offset before it is advanced, so it sees exactly the bytes just
            // sent.
            if (OnWrite != null)
                OnWrite(ref outputBytes, WriteOffset, did);

            if (remaining != 0)
            {
                WriteOffset += did;
                try
                {
                    dsocket.BeginSend(
                        outputBytes, WriteOffset, remaining, SocketFlags.None,
                        new AsyncCallback(this.OnWriteComplete),
                        remaining);
                }
                catch (ObjectDisposedException)
                {
                    return; // Our object does not exist anymore, the socket was closed
                }
                catch (Exception)
                {
                    Close();
                }
            }
            else
            {
                lock (this)
                {
                    if (buff.Length > 0)
                    {
                        StartWrite();
                        return; // Don't turn off WriteInProgress!
                    }

                    // Clearing the flag lets the next Send start a new write; if a close was
                    // deferred for pending output, it is completed now.
                    WriteInProgress = false;
                    if (deferClose == true)
                        doClose();
                    return;
                }
            }
        }

        public void StartIO()
        {
            if (inputBytes == null)
                return;

            try
            {
                dsocket.BeginReceive(inputBytes, 0, inputBytes.Length, SocketFlags.None,
                    new AsyncCallback(this.ReadComplete),
                    null);
            }
            catch (ObjectDisposedException)
            {
                return; // Our object does not exist anymore, the socket was closed
            }
            catch (Exception e)
            {
                SignalException(e);
                Close();
            }
        }

        private void ReadComplete(IAsyncResult result)
        {
            int actual = 0;
            try
            {
                actual = dsocket.EndReceive(result);
            }
            catch (ObjectDisposedException)
            {
                return; // Our object does not exist anymore, the socket was closed
            }
            catch (Exception e)
            {
                SignalException(e);
                Close();
                return;
            }
            // A receive that completes with zero bytes means the remote side has shut down, so the
            // connection is closed.
            if (actual <= 0)
            {
                doClose();
                return;
            }
            else
            {
                if (OnRead != null)
                    OnRead(ref inputBytes, actual);

                // The next receive starts only after OnRead returns, so handlers can use the
                // shared input array without it being overwritten.
                StartIO();
            }
        }

        /// <summary>
        /// Fires once, ten seconds after a deferred close, and discards unsent output so that
        /// doClose can close the socket even if the write never finished.
        /// </summary>
        private void OnCloseTimeout(object o)
        {
            lock (this)
            {
                buff.Clear();
                WriteInProgress = false;
                doClose();
            }
        }

        private void doClose()
        {
            lock (this)
            {

                if (hasClosed)
                    return; // avoid duplicate OnClosed calls

                OnRead = null; // prevent more read callbacks from triggering

                OnWrite = null;

                // While output is still pending on a connected socket, the first close only shuts
                // down receiving and arms a one-shot timer, where period -1 means no repeat.
                // Storing the timer in the field keeps it referenced until it fires.
                if (buff != null && (buff.Length > 0 || WriteInProgress) && deferClose == false && dsocket.Connected)
                {
                    deferClose = true;
                    dsocket.Shutdown(SocketShutdown.Receive);
                    closeTimer = new Timer(this.OnCloseTimeout, null, 10 * 1000, -1);
                    return;
                }

                // Later calls return while output is still pending; the close then finishes from
                // OnWriteComplete when the buffer empties, or from OnCloseTimeout.
                if (buff != null && (buff.Length > 0 || WriteInProgress) && deferClose == true)
                    return;
                try
                {
                    dsocket.Close();
                }
                catch (Exception) { }

                hasClosed = true;
            }

            // Only the call that set hasClosed gets here, so OnClosed and SignalStop run once,
            // outside the lock.
            if (OnClosed != null)
            {
                OnClosed(LocalEndPoint, RemoteEndPoint);
            }

            SignalStop();
        }
    }
}
