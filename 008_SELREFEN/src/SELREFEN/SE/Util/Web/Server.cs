/*
 * Minimal HTTP server that answers GET requests. Start opens a TCP listener on all interfaces and
 * runs AcceptClients on a dedicated thread. That thread can filter callers by IP through a
 * DOSTracker and queues each accepted socket to the thread pool for ProcessClient. ProcessClient
 * reads the header block and builds a Request, then asks each registered IApplication in turn for
 * a Response. It writes a status line, headers and the body stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

using SELREFEN.SE.Util.Web.Applications;

using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.SE.Util.Web {
	#region Delegates
	public delegate Response RunHandler();
	#endregion

	#region Server
	public sealed class Server : AbstractTask  {
		#region Private Variables
		private readonly Int32 port;
		private readonly Boolean dosProtect;
		private readonly Int32 dosRequestLimit;
		/// <summary>
		/// The limit and delay feed the DOSTracker; its verdict is consulted only when dosProtect
		/// is true.
		/// </summary>
		private readonly TimeSpan dosDelay;
		private TcpListener tcpListener;
		private Thread acceptClientsThread;
		private List<IApplication> apps;
		#endregion

		#region Constructors
		public Server(Int32 port, Boolean dosProtect, Int32 dosRequestLimit, TimeSpan dosDelay) {
			this.port = port;
			this.dosProtect = dosProtect;
			this.dosRequestLimit = dosRequestLimit;
			this.dosDelay = dosDelay;
			this.apps = new List<IApplication>();
			this.tcpListener = new TcpListener(IPAddress.Any, port);
			// A Thread can be started only once, so each Server instance supports a single Start.
			this.acceptClientsThread = new Thread(AcceptClients);
		}

		public Server(Int32 port)
			: this(port, false, 0, TimeSpan.MinValue) {
		}
		#endregion

		public Server()
			: this(80, false, 0, TimeSpan.MinValue) {
		}


		public void AddApplication(IApplication app) {
			apps.Add(app);
		}

		#region Stop
		public override void Stop() {
			base.Stop();
			this.acceptClientsThread.Abort();
			this.tcpListener.Stop();
			base.SignalStop();
		}
		#endregion

		#region Start
		/// <summary>
		/// The listener must be running before the accept thread calls AcceptSocket on it.
		/// </summary>
		public override void Start() {
			base.Start();
			this.tcpListener.Start();
			this.acceptClientsThread.Start();
			base.SignalStart();
		}
		#endregion

		#region ProcessClient
		public void ProcessClient(object state) {
			// CRLF CRLF, the blank line that ends an HTTP header block.
			byte[] term = new byte[] { 13, 10, 13, 10 };
			Socket client = (Socket)state;

			using (client) {
				try {
					if (client.Connected) {
						// Headers must fit in 8192 bytes; otherwise Recieve returns false and the
						// connection is dropped.
						byte[] raw = new byte[8192];
						try {
							if (!Recieve(client, ref raw, term))
								return;
						} catch (SocketException) {
							return;
						}
						// The whole buffer is decoded, so unused bytes remain as NUL characters in
						// the last split element, which has no ': ' and adds no header.
						string data = Encoding.UTF8.GetString(raw);

						string[] datarr = data.Split(new string[] { "\r\n" }, StringSplitOptions.None);
						if (datarr.Length == 0) {
							client.Close();
							return;
						}

						string[] reqarr = datarr[0].Split(' ');
						if (reqarr[0] != "GET") {
							client.Close();
							return;
						}

						// Prefixing a host makes the target an absolute URI: '/app?x=1' gives
						// AbsolutePath '/app' and Parameters holding x=1.
						Uri requestURL = new Uri("http://localhost" + reqarr[1]);
						Request req = new Request();
						req.AbsolutePath = requestURL.AbsolutePath;
						req.Parameters = HttpUtility.ParseQueryString(requestURL.Query);
						for (int i = 1; i < datarr.Length; i++) {
							int split = datarr[i].IndexOf(": ");
							// Skips lines without ': ' or with an empty name; the value starts
							// after the two-character separator.
							if (split > 0)
								req.Headers.Add(datarr[i].Substring(0, split), datarr[i].Substring(split + 2));
						}

						Log.Debug("Thread {0}: '{1}'.", Thread.CurrentThread.ManagedThreadId, requestURL.PathAndQuery);
						// Kept only if handleRequest throws; when no application accepts the
						// request, the result is Response.NotFound.
						Response res = Response.Error;
						try {
							res = handleRequest(req);
						} catch (Exception e) {
							Log.Error("Exception in handleRequest: " + e.Message);
						}
						StringBuilder sb = new StringBuilder();
						// Echoes the client's version token, e.g. 'HTTP/1.1 404', with no reason
						// phrase; a request line with fewer than three parts throws here and is
						// only logged.
						sb.AppendLine(reqarr[2] + " " + ErrorCodeString(res.Result));
						sb.AppendLine("Server: RemoteManagement");
						sb.AppendLine("Content-Type: " + HeaderHelper.MediaTypeString(res.Type));
						sb.AppendLine("Pragma: no-cache");
						sb.AppendLine("Accept-Ranges: bytes");
						// The length comes from the body stream's Length; a missing body gives 0.
						sb.AppendLine("Content-Length: " + (res.Data == null ? 0 : res.Data.Length));
						sb.AppendLine();

						byte[] reqbytes = Encoding.UTF8.GetBytes(sb.ToString());

						try {
							Send(client, reqbytes, reqbytes.Length);
							if (res.Data != null)
								Send(client, res.Data);
							client.Close();
						} catch (SocketException) {

						} finally {
							// The body stream is disposed whether or not sending succeeded.
							if (res.Data != null)
								res.Data.Dispose();
						}
					}
				} catch (Exception e) {
					Log.Error("Exception in ProcessClient: " + e.Message);
				}
			}
		}
		#endregion

		#region AcceptClients
		public void AcceptClients() {
			Socket client;
			// One tracker for the thread's lifetime, keyed by remote IP address.
			DOSTracker<IPAddress> accepted = new DOSTracker<IPAddress>(dosRequestLimit, dosDelay);
			while (true) {
				try {
					// The loop has no exit condition; exceptions are logged and accepting
					// continues until Stop aborts the thread.
					client = tcpListener.AcceptSocket();
					IPAddress connecterIP = ((IPEndPoint)client.RemoteEndPoint).Address;
					if (dosProtect && !accepted.CanHandleRequest(connecterIP)) {
						using (client) {
							try {
								client.Close();
							} catch (SocketException) {
							}
						}
						continue;
					}
					// Each connection runs on a pool thread, and ProcessClient disposes its
					// socket.
					ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessClient), client);
				} catch (Exception e) {
					Log.Error("Exception in AcceptClients: " + e.Message);
				}
			}
		}
		#endregion

		#region Recieve
		/// <summary>
		/// Reads until the last received bytes equal sig. A match is checked only at the current
		/// end of data, so bytes that follow the header block in the same read prevent a match. It
		/// gives up when the buffer is full, after more than 1024 reads, or on disconnect;
		/// zero-byte reads add nothing but still count.
		/// </summary>
		private Boolean Recieve(Socket client, ref byte[] message, byte[] sig) {
			int pos = 0;
			int loops = 0;
			while (client.Connected && pos < message.Length) {
				pos += client.Receive(message, pos, message.Length - pos, SocketFlags.None);
				loops++;
				if (pos > sig.Length) {
					bool matched = true;
					for (int i = 0; matched && i < sig.Length; i++) {
						if (message[pos - sig.Length + i] != sig[i]) {
							matched = false;
						}
					}
					if (matched)
						return true;
				}
				if (loops > 1024)
					return false;
			}
			return false;
		}
		#endregion

		#region Send
		private void Send(Socket client, byte[] message, int length) {
			// Socket.Send may write fewer bytes than asked, so it loops until length bytes are
			// sent or the socket disconnects.
			for (int i = 0; client.Connected && i < length; ) {
				i += client.Send(message, i, length - i, SocketFlags.None);
			}
		}

		private void Send(Socket client, Stream message) {
			byte[] buffer = new byte[15360];
			while (true) {
				// Copies in 15360-byte chunks until Read returns 0.
				int res = message.Read(buffer, 0, buffer.Length);
				if (res == 0)
					break;
				Send(client, buffer, res);
			}
		}
		#endregion

		#region handleRequest
		private Response handleRequest(Request request) {
			// Applications are asked in the order they were added, and the first non-null response
			// wins.
			foreach (IApplication app in apps) {
				Response tmp = app.HandleRequest(request);
				if (tmp != null)
					return tmp;
			}
			return Response.NotFound;
		}
		#endregion

		#region ErrorCodeString
		private static string ErrorCodeString(ResponseCode code) {
			switch (code) {
				case ResponseCode.Success: return "200";
				case ResponseCode.NotFound: return "404";
				default: return "500";
			}
		}
		#endregion
	}
	#endregion
}
