using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Task {
	/// <summary>
	/// This class manages a listening, asynchronous Socket.
	/// When a socket from a white-listed address is accepted, it is handed
	/// to the subscribers of the OnConnection event.
	/// </summary>
	public class ServerSocketTask : DisposableAbstractTask{
		#region member variables

		//regular expression to match white-listed ip addresses
		private Regex ipRegex;
		//socket which represents the current TCP port we are monitoring
		[DisposableItem]
		private Socket listener;
	
		//constructor
		public ServerSocketTask(int port, string ipPattern, int listenDepth) {			
			//Determines which ip address's are white-listed.
			ipRegex= new Regex(ipPattern);

			// Binds to every local IPv4 interface; filtering happens per accepted socket, not at
			// bind time, so the port is open to all addresses until OnAccept checks the regex.
			IPEndPoint localEP = new IPEndPoint(IPAddress.Any, port);
			listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
			listener.Bind(localEP);
			listener.Listen(listenDepth);
			Description = string.Format("ServerSocketTask({0}, {1})", localEP.ToString(), ipPattern);
		}
		#endregion

		#region events

		public delegate void ConnectionDelegate(ServerSocketTask sender, Socket s);

		//connection event delegate, subscriber must accept the new socket and union it to the appropriate client.
		private ConnectionDelegate cc;
		/// <summary>
		/// Lock-free add and remove: Combine or Remove builds a new delegate, and CompareExchange
		/// publishes it only if no other thread changed cc in between, otherwise the loop retries.
		/// </summary>
		public event ConnectionDelegate OnConnection{
			add{ConnectionDelegate oldValue, newValue;
			do{
				oldValue= this.cc;
				newValue= (ConnectionDelegate) System.Delegate.Combine(oldValue, value);
			} while(System.Threading.Interlocked.CompareExchange(ref this.cc, newValue, oldValue)!=oldValue);}

			remove {ConnectionDelegate oldValue, newValue;
			do{
				oldValue= this.cc;
				newValue= (ConnectionDelegate) System.Delegate.Remove(oldValue, value);
			} while(System.Threading.Interlocked.CompareExchange(ref this.cc, newValue, oldValue)!=oldValue);}
		}
		#endregion

		#region actor methods

		public override void Start(){
			base.Start();
			SignalStart();
			// Only one BeginAccept is outstanding at a time; OnAccept issues the next one, so
			// connections are accepted one after another.
			StartIO();			
		}

		public override void Stop(){
			base.Stop();
			listener.Close();
			SignalStop();
			
		}
		#endregion


		#region authors' methods
		private void StartIO() {
			listener.BeginAccept( new AsyncCallback(OnAccept), null );	
		}

		/// <summary>
		/// This method is called asynchronously when a socket has been opened.
		/// It closes sockets from addresses that are not white-listed or when nobody
		/// subscribed to OnConnection, otherwise hands the socket to the subscribers,
		/// and then waits for the next connection.
		/// </summary>
		/// <param name="result">the result of the BeginAccept call</param>
		private void OnAccept(IAsyncResult result) {
	
			try { 
				// After Stop closes the listener the pending accept completes; returning here
				// keeps EndAccept from throwing on the closed socket and rearming the accept.
				if(IsStopCalled) return;
                 Socket s = listener.EndAccept(result); 

                // The regex is matched against the textual address, so an unanchored pattern also
                // matches addresses that merely contain it.
                string ipAddress = ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
				//see if this ip address is white-listed
				if(!ipRegex.IsMatch(ipAddress)) {
					s.Close();
					StartIO();
					return;
				}

				// Without subscribers nobody would own the socket, so it is closed rather than
				// leaked.
				if(cc == null) {
                     s.Close();
				} else {
					cc(this, s); 
				}
                // Rearmed only after the subscribers return, so a slow handler delays the next
                // accept.
                StartIO();
            }
			catch(Exception e) {
				// Any failure, including one thrown by a subscriber, stops the whole task.
				Log.Error("{0}: {1}", Name, e);
				SignalException(e);
				Stop();
			}
		}
		#endregion
	}
}
