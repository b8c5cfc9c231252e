using System;
using System.Net;
using System.Net.Sockets;

namespace SELREFEN.Util.Task {

	/// <summary>
	/// A Task that maintains a client socket connection.  The ConnectionComplete event is used
	/// to report that a connection has been established, whether successful or not.  In the latter case
	/// the client socket will be null.
	/// </summary>
	public class ClientSocketTask : AbstractTask {

		public delegate void ConnectionDelegate(Socket s);
		private ConnectionDelegate dk;
		private string address;
		private int port;
		private bool running;

		/// <summary>
		/// The add and remove accessors retry the compare-exchange until no other thread has
		/// replaced dk between the read and the swap, so concurrent subscriptions are not lost.
		/// </summary>
		public event ConnectionDelegate ConnectionComplete {
			add {
				ConnectionDelegate init;
				ConnectionDelegate newVal;
				do {
					init = dk;
					newVal = (ConnectionDelegate)Delegate.Combine(init, value);
				} while (init != System.Threading.Interlocked.CompareExchange(ref dk, newVal, init));
			}
			remove {
				ConnectionDelegate init;
				ConnectionDelegate newVal;
				do {
					init = dk;
					newVal = (ConnectionDelegate)Delegate.Remove(init, value);
				} while (init != System.Threading.Interlocked.CompareExchange(ref dk, newVal, init));
			}
		}

		public ClientSocketTask( string ipAddress, int Port ) {
			this.address = ipAddress;
			this.port = Port;
			SetDetails( string.Format( "ClientSocketTask({0}, {1})", ipAddress, port ) );
		}

		public override void Start() {
			base.Start();
			SignalStart();
			running = true;
			// running is set before connecting because ConnectAgain does nothing while running is
			// false.
			ConnectAgain();
		}

		public override void Stop() {
			base.Stop();
			if( !running ) {
				return;
			}
			running = false;
			SignalStop();
		}

		public void ConnectAgain() {
			if( !running ) {
				return;
			}

			// Only one address returned by DNS is tried over TCP: the first IPv4 one, else the first one.
			IPAddress[] addresses = Dns.GetHostAddresses( this.address );
			IPAddress localSocket = Array.Find( addresses, a => a.AddressFamily == AddressFamily.InterNetwork ) ?? addresses[0];
			Socket client = new Socket( localSocket.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
			client.BeginConnect( new IPEndPoint( localSocket, port ), OnConnect, client );
		}

		public void OnConnect( IAsyncResult res ) {
			Socket client = (Socket)res.AsyncState;
			try {
				client.EndConnect( res );
			}
			catch( Exception ex ) {
				SignalException( ex );
				Stop();
				SignalConnectionComplete( null );
				return;
			}

			// If the task was stopped while the connect was pending, the socket is closed and
			// ConnectionComplete is not raised.
			if( !running ) {
				client.Close();
				return;
			}

			try {
				SignalConnectionComplete( client );
			}
			catch( Exception ex ) {
				SignalException( ex );
				Stop();
				return;
			}
		}

		private void SignalConnectionComplete( Socket s ) {
			if( dk != null ) {
				dk( s );
			}
		}

	}
}
