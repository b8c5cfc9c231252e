/*
 * Routes all engine traffic through one lazily created instance. Each send takes ioLock, connects
 * if there is no link, checks the caller's session against the current one, writes the numbered
 * command and, when an answer is wanted, reads answers until one carries that number. An I/O,
 * socket or disposal failure closes the link, and the next call reconnects and raises sessionId,
 * so every id handed out before the failure stops matching. Callers must therefore read
 * ConnectionSessionId before sending and pass it to each Send method. Settings are read from the
 * config file when the instance is built and again before every connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// The one link of this process to the render engine, a TCP connection to the engine's command
    /// port. Each command goes out as "&lt;number&gt; &lt;command&gt;\0" and the engine answers
    /// "&lt;number&gt; &lt;answer&gt;\0"; commands sent without waiting carry the number -1, which
    /// the engine does not answer. Every (re)connect starts a new session; a command for an older
    /// session, or a broken link, throws EngineConnectionException. The address and the engine's
    /// device names come from the RenderController/Engine element of Config/I2AppConfig.xml.
    /// </summary>
    public class GalvavikConnection
    {
        /// <summary>
        /// Created on the first Instance() call, under instanceLock, so that two threads cannot
        /// build two connections.
        /// </summary>
        private static GalvavikConnection instance;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Guards client, stream, sessionId and commandNumber; holding it for a whole write and
        /// read keeps another thread from taking this command's answer.
        /// </summary>
        private readonly object ioLock = new object();
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Starts at 0 and is raised only after a successful connect, so the first session is 1 and
        /// an id from a broken link never matches again.
        /// </summary>
        private ulong sessionId;
        /// <summary>
        /// Counts only commands that wait for an answer, and is not reset on reconnect.
        /// </summary>
        private int commandNumber;
        /// <summary>
        /// These defaults stay in use when the config file, its Engine element or an attribute is
        /// missing.
        /// </summary>
        private string host = "localhost";
        private int port = 6100;
        private string dataDevice = "DATA";
        private string audioDevice = "AUDIO";
        private int perfPort = 6200;

        private GalvavikConnection()
        {
            ReadSettings();
        }

        public static GalvavikConnection Instance()
        {
            lock (instanceLock)
            {
                if (instance == null) instance = new GalvavikConnection();
                return instance;
            }
        }

        public string Name { get { return string.Format("Galvavik at {0}:{1}", host, port); } }
        public string DataDevice { get { return dataDevice; } }
        public string AudioDevice { get { return audioDevice; } }
        public int PerfPort { get { return perfPort; } }

        /// <summary>
        /// Reading this connects when there is no link, so the returned id is the one the next Send
        /// accepts, unless the link breaks in between.
        /// </summary>
        public ulong ConnectionSessionId
        {
            get
            {
                lock (ioLock)
                {
                    if (client == null) Connect();
                    return sessionId;
                }
            }
        }

        public void SendForceConnect()
        {
            lock (ioLock)
            {
                if (client == null) Connect();
            }
        }

        /// <summary>
        /// Leaves sessionId as it is; the next Send reconnects and raises it, so ids read before
        /// Close are then refused.
        /// </summary>
        public void Close()
        {
            lock (ioLock)
            {
                if (client != null) client.Close();
                client = null;
                stream = null;
            }
        }

        public string SendGenericCmd(string cmd, ulong session)
        {
            return Send(cmd, session, true);
        }

        public void SendGenericCmdWOResponse(string cmd, ulong session)
        {
            Send(cmd, session, false);
        }

        /// <summary>
        /// Each command takes the lock separately, so another thread's commands can fall between
        /// them.
        /// </summary>
        public void SendGenericCmdsWOResponse(List<string> cmds, ulong session)
        {
            foreach (string cmd in cmds) Send(cmd, session, false);
        }

        public string SendTimedCmd(GalvavikTimedCommand cmd, ulong session)
        {
            return Send(cmd.Cmd, session, true);
        }

        /// <summary>
        /// Answers come back in command order; an engine error throws partway through, after the
        /// earlier commands were already sent.
        /// </summary>
        public List<string> SendTimedCmds(List<GalvavikTimedCommand> cmds, ulong session)
        {
            List<string> responses = new List<string>();
            foreach (GalvavikTimedCommand cmd in cmds) responses.Add(Send(cmd.Cmd, session, true));
            return responses;
        }

        private string Send(string cmd, ulong session, bool wantResponse)
        {
            lock (ioLock)
            {
                if (client == null) Connect();
                // For example, a caller holding session 3 after a reconnect to session 4 gets an
                // exception here and nothing is written.
                if (session != sessionId)
                    throw new EngineConnectionException(string.Format("session {0} has ended, {1} is on session {2}", session, Name, sessionId));

                // With commandNumber at 7 this sends "8 <cmd>\0"; commands that need no answer
                // always go out as "-1".
                string number = wantResponse ? (++commandNumber).ToString() : "-1";
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(number + " " + cmd + "\0");
                    stream.Write(bytes, 0, bytes.Length);
                    // Answers that lack this number and a space are read and dropped. Waiting for
                    // "8", the answer "7 OK" is skipped and "8 SCENE*#12" returns "SCENE*#12".
                    while (wantResponse)
                    {
                        string answer = ReadAnswer();
                        if (answer.StartsWith(number + " "))
                        {
                            answer = answer.Substring(number.Length + 1);
                            // This ApplicationException is not one of the caught types, so an
                            // engine error leaves the link open.
                            if (answer.StartsWith("ERROR"))
                                throw new ApplicationException(string.Format("{0} answered '{1}' to '{2}'", Name, answer, cmd));
                            return answer;
                        }
                    }
                    return null;
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // A read that passes ReceiveTimeout also ends up here as an IOException, so a
                    // slow engine closes the session too.
                    Close();
                    throw new EngineConnectionException(e.Message, e);
                }
            }
        }

        private string ReadAnswer()
        {
            MemoryStream answer = new MemoryStream();
            // Reads byte by byte up to the 0 terminator; -1 means the engine ended the stream.
            for (int b = stream.ReadByte(); b != 0; b = stream.ReadByte())
            {
                if (b < 0) throw new IOException(Name + " closed the connection");
                answer.WriteByte((byte)b);
            }
            // Decoding the whole answer at once keeps multi-byte UTF-8 characters intact.
            return Encoding.UTF8.GetString(answer.ToArray());
        }

        private void Connect()
        {
            // Reading the settings again before each connect lets edits to the config file take
            // effect on reconnect.
            ReadSettings();
            try
            {
                client = new TcpClient();
                // The config value is in seconds; the socket takes milliseconds.
                client.ReceiveTimeout = Config.RenderEngineResponseTimeout * 1000;
                client.Connect(host, port);
                stream = client.GetStream();
            }
            catch (SocketException e)
            {
                // Clearing client makes the next call try again; sessionId is not raised when a
                // connect fails.
                client = null;
                throw new EngineConnectionException(string.Format("cannot connect to {0}: {1}", Name, e.Message), e);
            }
            sessionId++;
            Log.Info("Connected to {0}, session {1}", Name, sessionId);
        }

        private void ReadSettings()
        {
            string file = Path.Combine(Config.ConfigRoot, "I2AppConfig.xml");
            if (!File.Exists(file)) return;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement e = (XmlElement)doc.SelectSingleNode("/Config/RenderController/Engine");
            if (e == null) return;
            host = XmlUtil.GetAttr(e, "host", host);
            // A non-numeric port or perfPort makes Convert throw; from the constructor, that
            // exception comes out of Instance().
            port = Convert.ToInt32(XmlUtil.GetAttr(e, "port", port.ToString()));
            dataDevice = XmlUtil.GetAttr(e, "dataDevice", dataDevice);
            audioDevice = XmlUtil.GetAttr(e, "audioDevice", audioDevice);
            perfPort = Convert.ToInt32(XmlUtil.GetAttr(e, "perfPort", perfPort.ToString()));
        }
    }
}
