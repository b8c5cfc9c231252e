using System.Collections.Specialized;

namespace SELREFEN.SE.Util.Web {
	/// <summary>
	/// One GET request as the servers hand it to the applications.
	/// </summary>
	public class Request {
		public Request() {
			Parameters = new NameValueCollection();
			Headers = new NameValueCollection();
		}

		/// <summary>
		/// The URL's path, e.g. "/status/cpu".
		/// </summary>
		public string AbsolutePath { get; set; }

		/// <summary>
		/// AbsolutePath without its leading '/', e.g. "status/cpu".
		/// </summary>
		public string Path {
			get { return AbsolutePath == null ? null : AbsolutePath.TrimStart('/'); }
		}

		/// <summary>
		/// The query string's parameters.
		/// </summary>
		public NameValueCollection Parameters { get; set; }

		public NameValueCollection Headers { get; set; }
	}
}
