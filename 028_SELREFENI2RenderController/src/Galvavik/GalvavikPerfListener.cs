/*
 * Listens for UDP text messages about rendered frames, logs frames that took too long or ran with
 * low pre-roll, and reports how long it has been since the frame number last changed. Start binds
 * the socket and starts a SocketIOTask that hands each received message to ProcessMessage.
 * lastFrameTime is shared between ProcessMessage and TimeFromLastFrame, so it is guarded by
 * lockObject; lastFrame and lastTime are used only inside ProcessMessage.
 */
using System;
using System.Net;
using System.Net.Sockets;

using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;


namespace SELREFEN.I2.RenderController.Galvavik
{
    internal class GalvavikPerfListener : AbstractTask
    {
        private uint lastFrame;
        private ulong lastTime;
        private DateTime lastFrameTime;
        private readonly int port;
        private object lockObject = new object();
        private SocketIOTask ioTask;
        /// <summary>
        /// 1048576 bytes (1 MiB), passed to SocketIOTask.CreateWithReader as the receive buffer
        /// size.
        /// </summary>
        private static readonly int SocketRecvBuffSize = 1048576;

        public GalvavikPerfListener(int port)
        {
            this.port = port;
        }

        public TimeSpan TimeFromLastFrame
        {
            get
            {
                lock (lockObject)
                {
                    return DateTime.UtcNow - lastFrameTime;
                }
            }
        }

        public override void Start()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(ep);
            // Set before the reader starts, so TimeFromLastFrame counts from Start until the first
            // frame change.
            lastFrameTime = DateTime.UtcNow;
            ioTask = SocketIOTask.CreateWithReader(socket, SocketRecvBuffSize, 0, 0, ProcessMessage, "\0", false);
            ioTask.Start();
            base.Start();
            SignalStart();
        }

        public override void Stop()
        {
            // Returns early when the listener was never started or was already stopped.
            if(ioTask == null)
            {
                return;
            }
            ioTask.Stop();
            ioTask = null;
            base.Stop();
            SignalStop();
        }

        public void ProcessMessage(string line)
        {
            try
            {
                if (line.StartsWith("FN"))
                {
                    // Expects "FN <frame> <field> <time>"; the third field is ignored.
                    string[] info = line.Split(' ');
                    if (info.Length < 4)
                    {
                        return;
                    }
                    uint currentFrame = uint.Parse(info[1]);
                    ulong currentTime = ulong.Parse(info[3]);
                    if (currentFrame != lastFrame)
                    {
                        // A lastFrame of zero means no frame has been seen yet, so the first frame
                        // is not timed.
                        if (lastFrame != 0)
                        {
                            // The time difference is read as milliseconds. For example, times 1000
                            // and 1040 give 40 ms, which exceeds the 1/28 s (about 35.7 ms) limit
                            // and is logged.
                            TimeSpan diff = new TimeSpan(0, 0, 0, 0, (int)(currentTime - lastTime));

                            // If the amount of time taken to process this frame exceeds the SPF
                            // then we indicate this as a Issue with Galvavik Frame Hitch
                            if (diff > TimeSpan.FromSeconds(0.03571428571428571))
                            {
                                // Log the error
                                Log.Error("Frame: {0}, took: {1}", lastFrame, diff);
                            }

                            // Check pre-roll
                            TimeSpan preroll = TSIIBoard.Instance.CurrentPreroll;
                            if (preroll <= TimeSpan.FromSeconds(0.5))
                            {
                                Log.Error("Frame: {0}, pre-roll buffer ({1}) low", lastFrame, preroll);
                            }
                        }

                        lastFrame = currentFrame;
                        lastTime = currentTime;

                        lock (lockObject)
                        {
                            lastFrameTime = DateTime.UtcNow;
                        }
                    }
                }
                else if (line.StartsWith("Func") || line.StartsWith("Texture"))
                {
                    // Lines starting with "Func" or "Texture" are logged at info level; all other
                    // lines are ignored.
                    Log.Info(line);
                }
            }
            catch (OverflowException) { }
            catch (Exception e)
            {
                // Parse errors other than overflow, such as non-numeric fields, are logged here;
                // overflow is silently dropped.
                Log.Error("Exception in GalvavikPerfListener::ProcessMessage", e);
            }
        }
    }
}
