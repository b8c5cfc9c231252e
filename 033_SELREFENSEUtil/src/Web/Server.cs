/*
 * A small HTTP server. Start opens a TcpListener on every interface and starts a thread that
 * accepts connections. When protection is on, that thread can refuse clients per IP address
 * through DOSTracker; otherwise it queues ProcessClient on the thread pool. ProcessClient reads a
 * header block of up to 8 KB and accepts only GET. It builds a Request from the path, query and
 * headers, then asks each registered application in turn. Finally it writes a status and header
 * block and streams the response body. Worker threads read the apps list without locking, so
 * applications are expected to be added before Start.
 */
namespace SELREFEN.SE.Util.Web
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using SELREFEN.Util.Logging;
    using SELREFEN.Util.Task;

    public sealed class Server : AbstractTask
    {
        #region Constructors
        /// <summary>
        /// The listener and accept thread are only created here; nothing listens until Start runs.
        /// </summary>
        public Server(int port, bool dosProtect, int dosRequestLimit, TimeSpan dosDelay)
        {
            this.port = port;
            this.dosProtect = dosProtect;
            this.dosRequestLimit = dosRequestLimit;
            this.dosDelay = dosDelay;
            apps = new List<IApplication>();
            tcpListener = new TcpListener(IPAddress.Any, port);
            acceptClientsThread = new Thread(AcceptClients);
        }
        /// <summary>
        /// With dosProtect false, AcceptClients still builds a tracker but never consults it,
        /// because the || condition short-circuits.
        /// </summary>
        public Server(int port)
            : this(port, false, 0, TimeSpan.MinValue)
        {
        }
        public Server()
            : this(80, false, 0, TimeSpan.MinValue)
        {
        }
        #endregion
        public void AddApplication(IApplication app)
        {
            apps.Add(app);
        }
        /// <summary>
        /// The accept thread is aborted before the listener stops, so its blocking AcceptSocket
        /// call does not simply keep failing in the loop.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            acceptClientsThread.Abort();
            tcpListener.Stop();
            base.SignalStop();
        }
        public override void Start()
        {
            // The listener must be started before the accept thread begins calling AcceptSocket on
            // it.
            base.Start();
            tcpListener.Start();
            acceptClientsThread.Start();
            base.SignalStart();
        }

        #region ProcessClient
        public void ProcessClient(Object state)
        {
            // CR LF CR LF is the blank line that ends an HTTP header block; Recieve watches for it
            // at the end of the data.
            byte[] sig = new Byte[4];
            sig[0] = 13;
            sig[1] = 10;
            sig[2] = 13;
            sig[3] = 10;
            // The socket is disposed on every path out of this method, including the early
            // returns.
            using (Socket client = (Socket)state)
            {
                try
                {
                    if (client.Connected)
                    {
                        // Limits the header block to 8192 bytes; a longer request never ends with
                        // the marker, Recieve returns false, and the connection is dropped without
                        // a reply.
                        byte[] message = new byte[8192];
                        try
                        {
                            if (!Recieve(client, ref message, sig))
                            {
                                return;
                            }
                        }
                        catch (SocketException)
                        {
                            return;
                        }

                        // Decodes the whole buffer, trailing zero bytes included. The text after
                        // the final CRLF has no ": ", so the header loop ignores it.
                        string messageString = Encoding.UTF8.GetString(message);
                        string[] messageLines = messageString.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        if (messageLines.Length == 0)
                        {
                            client.Close();
                            return;
                        }

                        string[] messageWords = messageLines[0].Split(' ');

                        // Any method other than GET is closed without a response.
                        if (messageWords[0] != "GET")
                        {
                            client.Close();
                            return;
                        }

                        // A dummy host turns the request target into a full URI so that Uri can
                        // split path and query. A request line without a target throws here, and
                        // the outer catch logs it.
                        Uri messageUri = new Uri("http://localhost" + messageWords[1]);

                        Request request = new Request();
                        request.AbsolutePath = messageUri.AbsolutePath;
                        // ParseQueryString decodes percent-escapes in the query string.
                        request.Parameters = System.Web.HttpUtility.ParseQueryString(messageUri.Query);

                        for (int i = 1; i < messageLines.Length; i++)
                        {
                            // Each header is split at its first ": ". The blank line and any line
                            // with nothing before the colon are skipped.
                            int colon = messageLines[i].IndexOf(": ");
                            if (colon > 0)
                            {
                                request.Headers.Add(
                                    messageLines[i].Substring(0, colon),
                                    messageLines[i].Substring(colon + 2));
                            }
                        }

                        Log.Debug("Thread {0}: '{1}'.", Thread.CurrentThread.ManagedThreadId, messageUri.PathAndQuery);

                        // Remains a 500 response if every application throws.
                        Response response = Response.Error;

                        try
                        {
                            response = handleRequest(request);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception in handleRequest: " + e.Message);
                        }

                        StringBuilder returnStringBuilder = new StringBuilder();

                        // Echoes the client's protocol word, so "GET / HTTP/1.1" is answered with
                        // "HTTP/1.1 200". AppendLine ends each line with Environment.NewLine,
                        // which is CRLF on Windows.
                        returnStringBuilder.AppendLine(messageWords[2] + " " + ErrorCodeString(response.Result));
                        returnStringBuilder.AppendLine("Server: RemoteManagement");
                        returnStringBuilder.AppendLine("Content-Type: " + HeaderHelper.MediaTypeString(response.Type));
                        returnStringBuilder.AppendLine("Pragma: no-cache");
                        returnStringBuilder.AppendLine("Accept-Ranges: bytes");
                        // Data is a stream, and its Length is sent as Content-Length; a response
                        // with no body reports 0.
                        returnStringBuilder.AppendLine("Content-Length: " + (response.Data == null ? 0 : response.Data.Length));
                        returnStringBuilder.AppendLine();

                        byte[] returnStringBytes = Encoding.UTF8.GetBytes(returnStringBuilder.ToString());

                        try
                        {
                            Send(client, returnStringBytes, returnStringBytes.Length);
                            if (response.Data != null)
                                Send(client, response.Data);

                            client.Close();
                        }
                        catch (SocketException)
                        { }
                        finally
                        {
                            // The body stream is disposed whether or not sending succeeded.
                            if (response.Data != null)
                                response.Data.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches everything else, such as parse errors, so one bad request never
                    // reaches the thread pool's handler.
                    Log.Error("Exception in ProcessClient: " + e.Message);                    
                }
            }
        }
        #endregion
        #region AcceptClients
        /// <summary>
        /// Runs on acceptClientsThread and has no exit condition; it keeps accepting until Stop
        /// aborts the thread. Errors on a single accept are logged and the loop continues.
        /// </summary>
        public void AcceptClients()
        {
            // The tracker lives for the whole accept loop, so per-address counts carry across
            // connections.
            DOSTracker<IPAddress> dos = new DOSTracker<IPAddress>(dosRequestLimit, dosDelay);
            while (true)
            {
                try
                {
                    Socket client = tcpListener.AcceptSocket();
                    IPAddress ipAddress = ((IPEndPoint)client.RemoteEndPoint).Address;
                    if (!dosProtect || dos.CanHandleRequest(ipAddress))
                    {
                        // Each accepted socket is handed to a pool thread, and ProcessClient takes
                        // ownership of it.
                        ThreadPool.QueueUserWorkItem(ProcessClient, client);
                    }
                    else
                    {
                        // A refused client is closed at once without any HTTP reply.
                        using (client)
                        {
                            try
                            {
                                client.Close();
                            }
                            catch (SocketException) { }
                        }
                    }                    
                }
                catch (Exception e)
                {
                    Log.Error("Exception in AcceptClients: " + e.Message);
                }
            }
        }
        #endregion

        #region Private Fields
        private readonly int port;
        private readonly bool dosProtect;
        private readonly int dosRequestLimit;
        private readonly TimeSpan dosDelay;
        /// <summary>
        /// These three fields are built in the constructor and used by Start, Stop and the worker
        /// threads.
        /// </summary>
        TcpListener tcpListener;
        Thread acceptClientsThread;
        List<IApplication> apps;
        #endregion
        #region Private Methods

        #region Recieve
        /// <summary>
        /// Fills message from the socket and returns true once the bytes read so far end in sig. It
        /// returns false when the buffer fills, the socket disconnects, or more than 1024 reads
        /// pass. For example, the 18 bytes of "GET / HTTP/1.0\r\n\r\n" end in the marker, so it
        /// returns true after one read. Only the end of the data is checked, so a body that arrives
        /// in the same read as the headers hides the marker.
        /// </summary>
        private bool Recieve(Socket client, ref byte[] message, byte[] sig)
        {
            int totalBytes = 0;
            int loop = 0;

            while (client.Connected && totalBytes < message.Length)
            {
                totalBytes += client.Receive(message, totalBytes, message.Length - totalBytes, SocketFlags.None);
                loop++;

                // At least five bytes are needed before the marker test runs.
                if (totalBytes > sig.Length)
                {
                    bool found = true;
                    for (int i = 0; found && i < sig.Length; i++)
                    {
                        if (message[totalBytes - sig.Length + i] != sig[i])
                        {
                            found = false;
                        }
                    }

                    if (found)
                    {
                        return true;
                    }
                }

                // A read that returns 0 adds nothing, so this cap is what stops the loop from
                // spinning on a closed connection.
                if (loop > 1024)
                {
                    return false;
                }
            }

            return false;
        }
        #endregion
        #region Send
        /// <summary>
        /// Loops because Socket.Send may send fewer bytes than asked for; it stops once length
        /// bytes are out or the socket disconnects.
        /// </summary>
        private void Send(Socket client, byte[] message, int length)
        {
            for (int totalBytes = 0; client.Connected && totalBytes < length; )
            {
                totalBytes += client.Send(message, totalBytes, length - totalBytes, SocketFlags.None);
            }
        }
        /// <summary>
        /// Copies the stream in 15 KB chunks until Read returns 0, sending each chunk in full.
        /// </summary>
        private void Send(Socket client, Stream message)
        {
            byte[] buffer = new byte[15 * 1024];
            while (true)
            {
                int ret = message.Read(buffer, 0, buffer.Length);
                if (ret == 0)
                    break;

                Send(client, buffer, ret);
            }
        }
        #endregion
        /// <summary>
        /// Applications are asked in the order they were added; the first non-null response wins,
        /// and if none answers the result is NotFound.
        /// </summary>
        private Response handleRequest(Request request)
        {
            foreach (var app in apps)
            {
                var tmp = app.HandleRequest(request);
                if (tmp != null) return tmp;
            }

            return Response.NotFound;
        }
        #endregion
        /// <summary>
        /// Any code other than Success or NotFound is written as 500.
        /// </summary>
        private static string ErrorCodeString(ResponseCode code)
        {
            switch (code)
            {
                case ResponseCode.Success:
                    return "200";
                case ResponseCode.NotFound:
                    return "404";
                case ResponseCode.Error:
                default:
                    return "500";
            }
        }
    }

}
