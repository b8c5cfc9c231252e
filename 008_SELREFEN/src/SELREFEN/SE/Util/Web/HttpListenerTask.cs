using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using SELREFEN.Util.Task;
using System.Web;
using System.IO;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.SE.Util.Web
{
    /// <summary>
    /// Class that wraps the .NET 3.5 <see cref="c:System.Net.HttpListener"/> as a <see cref="c:SELREFEN.Util.Task.AbstractTask"/>.
    /// Note that this task may use Url ACLs or be added to the Http Service. See MSDN on <see cref="c:System.Net.HttpListener"/> for more information.
    /// HttpListenerTask can add protection agains DoS attacks. See <see cref="c:SELREFEN.SE.Util.Web.DOSTracker"/> for the underlying mechanism used to enable this functionality.
    /// </summary>
    public sealed class HttpListenerTask : AbstractTask
    {
        private readonly HttpListener httpListener;
        private readonly IEnumerable<string> allowedUsers;
        private readonly object locker = new object();
        private List<IApplication> apps;
        private readonly DOSTracker<IPAddress> tracker;
        private readonly bool dosProtect;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpListenerTask"/> class.
        /// </summary>
        /// <param name="port">The port to bind this listener to.</param>
        /// <param name="useAuthentication">if set to <c>true</c> we are supporting NTLM authentication.</param>
        /// <param name="allowedUsers">An enumerable list of users to use if we are authenticating.</param>
        /// <param name="useSSL">if set to <c>true</c> we are using SSL.</param>
        /// <param name="dosProtect">if set to <c>true</c> we will perform DoS protection.</param>
        /// <param name="dosRequestLimit">The DoS request limit.</param>
        /// <param name="dosDelay">The length of time that must pass before resetting the DoS counter.</param>
        /// <exception cref="T:System.NotSupportedException">HttpListener is not supoported on this OS.</exception>
        public HttpListenerTask(int port, bool useAuthentication, IEnumerable<string> allowedUsers,
                             bool useSSL, bool dosProtect, int dosRequestLimit, TimeSpan dosDelay)
        {
            this.dosProtect = dosProtect;
            // The tracker is always built, even when dosProtect is false; the flag alone decides
            // whether it is consulted.
            this.tracker = new DOSTracker<IPAddress>(dosRequestLimit, dosDelay);
            // The support check runs after the DoS fields are set, so it throws before any
            // listener or prefix exists.
            if (!HttpListener.IsSupported) throw new NotSupportedException("The HttpListener class is not supported on this operating system.");

            httpListener = new HttpListener();

            if (useSSL)
            {
                // The wildcard host binds every address on the port; HTTPS also needs a
                // certificate bound to the port outside this code.
                httpListener.Prefixes.Add(string.Format("https://*:{0}/", port));
            }
            else
            {
                httpListener.Prefixes.Add(string.Format("http://*:{0}/", port));
            }

            // allowedUsers is kept only when authentication is on; without it the list passed in
            // is ignored.
            if (useAuthentication)
            {
                httpListener.AuthenticationSchemes = AuthenticationSchemes.Ntlm;
                // A null list means any user NTLM authenticates is accepted.
                this.allowedUsers = allowedUsers;
            }

            apps = new List<IApplication>();

            // Prefixes.First() is always present because exactly one prefix was added above.
            Description = string.Format("HttpListenerTask: {0} with SSL={1} and Authentication={2})",
                httpListener.Prefixes.First(),
                useSSL,
                useAuthentication);

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpListenerTask"/> class.
        /// </summary>
        /// <param name="port">The port to bind this listener to.</param>
        /// <param name="useAuthentication">if set to <c>true</c> we are supporting NTLM authentication.</param>
        /// <param name="useSSL">if set to <c>true</c> we are using SSL.</param>
        /// <param name="dosProtect">if set to <c>true</c> we will perform DoS protection.</param>
        /// <param name="dosRequestLimit">The DoS request limit.</param>
        /// <param name="dosDelay">The length of time that must pass before resetting the DoS counter.</param>
        /// <exception cref="T:System.NotSupportedException">HttpListener is not supoported on this OS.</exception>
        public HttpListenerTask(int port, bool useAuthentication,
                             bool useSSL, bool dosProtect, int dosRequestLimit, TimeSpan dosDelay) :
            this(port, useAuthentication, null, useSSL, dosProtect, dosRequestLimit, dosDelay)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpListenerTask"/> class.
        /// </summary>
        /// <param name="port">The port to bind this listener to.</param>
        /// <param name="dosProtect">if set to <c>true</c> we will perform DoS protection.</param>
        /// <param name="dosRequestLimit">The DoS request limit.</param>
        /// <param name="dosDelay">The length of time that must pass before resetting the DoS counter.</param>
        /// <exception cref="T:System.NotSupportedException">HttpListener is not supoported on this OS.</exception>
        public HttpListenerTask(int port, bool dosProtect, int dosRequestLimit, TimeSpan dosDelay) :
            this(port, false, false, dosProtect, dosRequestLimit, dosDelay)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpListenerTask"/> class.
        /// </summary>
        /// <param name="port">The port to bind this listener to.</param>
        /// <exception cref="T:System.NotSupportedException">HttpListener is not supoported on this OS.</exception>
        public HttpListenerTask(int port)
            : this(port, false, 0, TimeSpan.MinValue)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpListenerTask"/> class. Port 80
        /// will be used by default.
        /// </summary>
        /// <exception cref="T:System.NotSupportedException">HttpListener is not supoported on this OS.</exception>
        public HttpListenerTask()
            : this(80)
        {
        }


        /// <summary>
        /// Start this <see cref="HttpListenerTask"/>.
        /// </summary>
        public override void Start()
        {
            base.Start();
            httpListener.Start();
            httpListener.BeginGetContext(WebRequestCallback, null);
            SignalStart();
        }

        /// <summary>
        /// Stop this <see cref="HttpListenerTask"/>.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            httpListener.Stop();
            SignalStop();
        }

        /// <summary>
        /// The list is not locked, so applications should be added before Start while no request
        /// callbacks are running.
        /// </summary>
        public void AddApplication(IApplication app)
        {
            apps.Add(app);
        }

        private void WebRequestCallback(IAsyncResult result)
        {
            // After Stop the listener completes the pending BeginGetContext, and this check
            // returns before EndGetContext is called on a closed listener.
            if (!httpListener.IsListening) return;
            HttpListenerContext context;
            try
            {
                context = httpListener.EndGetContext(result);
            }
            catch (Exception ex)
            {
                if (!httpListener.IsListening) return;
                Log.Error("Exception in EndGetContext: " + ex.Message);
                httpListener.BeginGetContext(WebRequestCallback, null);
                return;
            }
            // The next accept is started before this request is handled, so a slow or failing
            // request never stops the listener from taking further connections.
            httpListener.BeginGetContext(WebRequestCallback, null);

            if (IsDosTrackerValid(context))
            {
                ProcessRequest(context);
            }
        }

        private bool IsDosTrackerValid(HttpListenerContext context)
        {
            bool valid = false;
            // The lock serialises tracker access because request callbacks can run on several
            // threads at once.
            lock (locker)
            {
                IPAddress requestIP = context.Request.RemoteEndPoint.Address;
                if (!dosProtect ||
                    tracker.CanHandleRequest(requestIP))
                {
                    valid = true;
                }
                else
                {
                    // A rejected request gets the denial body here, and the caller then skips
                    // ProcessRequest.
                    SendAccessDeniedResponse(context);
                }
            }
            return valid;
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            // Every failure is only logged; no error response is written, so the connection may be
            // left without a reply.
            try
            {
                if (!IsUserAuthorized(context))
                    return;

                Request request = GetRequestParameters(context);
                Response response = GenerateResponse(request);
                SetContextResponseHeaders(context, response);

                Send(context, response);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in ProcessRequest: " + ex.Message);                
            }
        }

        private bool IsUserAuthorized(HttpListenerContext context)
        {
            bool isAuthorized = true;
            // With NTLM set, context.User is filled in by the listener; in anonymous mode the user
            // is never read. A listener that could not log the caller in (Mono has no NTLM) gives
            // no user, which is refused.
            if (httpListener.AuthenticationSchemes != AuthenticationSchemes.Anonymous)
            {
                if (context.User == null)
                {
                    SendAccessDeniedResponse(context);
                    return false;
                }
                string identityName = context.User.Identity.Name;
                // The domain is stripped: "CORP\\jsmith" becomes "jsmith". Names with no
                // backslash, or one at index 0, are kept whole.
                identityName = identityName.IndexOf("\\") > 0 ? identityName.Substring(identityName.IndexOf("\\") + 1) : identityName;

                // The comparer ignores case, so the ToLower call does not change the result.
                if(allowedUsers != null 
                    && !allowedUsers.Contains(identityName.ToLower(), StringComparer.InvariantCultureIgnoreCase))
                {
                    SendAccessDeniedResponse(context);
                    isAuthorized = false;
                }
            }
            return isAuthorized;
        }

        private Request GetRequestParameters(HttpListenerContext context)
        {
            Request request = new Request();
            Uri url = context.Request.Url;

            request.AbsolutePath = url.AbsolutePath;
            request.Parameters = HttpUtility.ParseQueryString(url.Query);
            request.Headers = context.Request.Headers;

            return request;
        }

        private Response GenerateResponse(Request request)
        {
            // Response.Error stays the result if any application throws.
            Response response = Response.Error;
            try
            {
                response = HandleRequest(request);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in HandleRequest: " + ex.Message);
            }
            return response;
        }

        private void SetContextResponseHeaders(HttpListenerContext context, Response response)
        {
            context.Response.ContentType = HeaderHelper.MediaTypeString(response.Type);
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.StatusCode = (int)response.Result;
        }

        /// <summary>
        /// Applications are asked in the order they were added; the first non-null response wins,
        /// and NotFound is returned when all return null.
        /// </summary>
        private Response HandleRequest(Request request)
        {
            foreach (IApplication app in apps)
            {
                Response response = app.HandleRequest(request);
                if (response != null) return response;                
            }
            return Response.NotFound;
        }

        private void SendAccessDeniedResponse(HttpListenerContext context)
        {
            SendAccessDeniedResponse(context, "Access Denied");
        }

        /// <summary>
        /// The denial body goes out with no status code set here, so the listener's default status
        /// applies.
        /// </summary>
        private void SendAccessDeniedResponse(HttpListenerContext context, string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            Send(context, data);
        }

        private void Send(HttpListenerContext context, Response response)
        {
            Stream output = response.Data;
            Send(context, output);
        }

        private void Send(HttpListenerContext context, byte[] response)
        {
            MemoryStream output = new MemoryStream(response);
            Send(context, output);
        }

        private void Send(HttpListenerContext context, Stream message)
        {
            HttpListenerResponse webResponse = context.Response;
            Stream outputStream = webResponse.OutputStream;

            if (message != null)
            {
                // Length must be readable, so the stream must be seekable or otherwise report its
                // length.
                context.Response.ContentLength64 = message.Length;
                Toolbox.CopyStream(message, outputStream);
            }

            // The output stream is always closed, even for a null body, which ends the response.
            outputStream.Close();
        }

        
    }
}
