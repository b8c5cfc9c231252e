using System;
using System.Collections.Generic;

namespace SELREFEN.SE.Util.Web {
	/// <summary>
	/// Counts the requests of each client (e.g. an IPAddress): a client may make requestLimit
	/// requests; the count starts again once delay has passed since the client's first counted one.
	/// </summary>
	public class DOSTracker<T> {
		private readonly int requestLimit;
		private readonly TimeSpan delay;
		private readonly Dictionary<T, KeyValuePair<DateTime, int>> clients = new Dictionary<T, KeyValuePair<DateTime, int>>();

		public DOSTracker(int requestLimit, TimeSpan delay) {
			this.requestLimit = requestLimit;
			this.delay = delay;
		}

		/// <summary>
		/// Counts this request and says whether it is within the client's limit.
		/// </summary>
		public bool CanHandleRequest(T client) {
			DateTime now = DateTime.UtcNow;
			lock (clients) {
				KeyValuePair<DateTime, int> seen;
				if (!clients.TryGetValue(client, out seen) || now - seen.Key >= delay) {
					seen = new KeyValuePair<DateTime, int>(now, 0);
				}
				seen = new KeyValuePair<DateTime, int>(seen.Key, seen.Value + 1);
				clients[client] = seen;
				return seen.Value <= requestLimit;
			}
		}
	}
}
