/*
 * Uploads one file over SFTP through the WebRequest model by driving an external psftp process. A
 * caller sets Method and Credentials, writes the content into the stream from GetRequestStream
 * (backed by a temporary file), then closes that stream. Close runs SendFile, which starts psftp,
 * connects, changes to the remote directory, puts the file and quits, and then deletes the
 * temporary file. Two reader threads copy psftp's output and error text into shared buffers under
 * a lock and signal an event. ExecuteCommand waits on that event to match replies. The result of
 * the directory change and upload lands in status fields that GetResponse reports.
 */
using System;
using System.Text;
using System.Net;
using System.Diagnostics;
using SELREFEN.Util;
using System.IO;
using System.Threading;


namespace SELREFEN.I2.Util.SFTP
{
    public class SFtpWebRequest : WebRequest
    {
        public SFtpWebRequest(string uri)
            : this(new Uri(uri))
        {
        }

        private Uri uri;
        /// <summary>
        /// GetRequestStream rejects DownloadFile, so a caller must set Method before asking for the
        /// stream.
        /// </summary>
        private string method = WebRequestMethods.Ftp.DownloadFile;
        private ICredentials credentials;
        /// <summary>
        /// Set by ChangeDirectory and PutFile during the upload. Until then GetResponse reports
        /// FtpStatusCode.Undefined (the zero value) and an empty description.
        /// </summary>
        private FtpStatusCode statusCode;
        private string statusDescription = string.Empty;
        private Process psftp;
        /// <summary>
        /// With -1, each wait in ExecuteCommand is unbounded. A positive value limits each wait for
        /// new psftp output, not the whole upload.
        /// </summary>
        private int timeout = -1;
        /// <summary>
        /// Holds all standard output received since ExecuteCommand last cleared it.
        /// </summary>
        private StringBuilder output = new StringBuilder();
        private StringBuilder error = new StringBuilder();
        /// <summary>
        /// Signalled by both reader threads after every read and by the process exit, waking
        /// ExecuteCommand to re-check the buffers.
        /// </summary>
        private AutoResetEvent data = new AutoResetEvent(false);
        /// <summary>
        /// Guards both output and error, which the reader threads append to while ExecuteCommand
        /// reads and clears them.
        /// </summary>
        private object locker = new object();

        public SFtpWebRequest(Uri uri)
        {
            if (uri.Scheme != "sftp")
                throw new Exception("Only sftp connections allowed");
            if (uri.AbsolutePath.Length == 0)
                throw new Exception("Uri path required");

            this.uri = uri;
        }

        public override ICredentials Credentials
        {
            get
            {
                return credentials;
            }
            set
            {
                credentials = value;
            }
        }

        public override int Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
            }
        }

        public override string Method
        {
            get
            {
                return method;
            }
            set
            {
                // Any value other than UploadFile throws, so UploadFile is the only method a
                // caller can set.
                if(value != WebRequestMethods.Ftp.UploadFile)
                    throw new Exception("Only WebRequestMethods.Ftp.UploadFile supported");

                method = value;
            }
        }

        public override Stream  GetRequestStream()
        {
            if (method != WebRequestMethods.Ftp.UploadFile && 
                method != WebRequestMethods.Ftp.UploadFileWithUniqueName &&
                method != WebRequestMethods.Ftp.AppendFile)
                throw new ProtocolViolationException();

            // Create temp file to store upload content.
            string tempfile = Toolbox.GetTempFileName(Config.VolatileRoot, "UploadFile", ".bin");
            // Writing to this stream fills the temporary file. Closing it starts the upload and
            // then deletes the file.
            return new SFtpRequestStream (this, tempfile);
        }

        public override WebResponse GetResponse()
        {
            // Reflects only what SendFile has recorded so far, so call it after the request stream
            // has been closed.
            return new SFtpWebResponse(uri, method, statusCode, statusDescription);
        }

        private void SendFile(string fileName)
        {
            if (Credentials == null)
                throw new Exception("Credentials required");

            NetworkCredential cred = Credentials.GetCredential(uri, "SSH");
            // The credential's password is used as a key file name under the managed config root.
            // That path goes to psftp with -i, while the user name goes with -l.
            string key = Path.Combine(Config.ManagedConfigRoot, cred.Password);

            // Start the child process
            ProcessStartInfo info = new ProcessStartInfo();
            info.Arguments = string.Format(" {0} -l \"{1}\" -i \"{2}\" ", 
                uri.Host, cred.UserName, key);
            info.FileName = Path.Combine(Config.RootPath, "psftp.exe");
            info.CreateNoWindow = true;
            info.ErrorDialog = false;
            // Shell execute must be off for the standard streams to be redirected.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            psftp = Process.Start(info);
            // Each command written to psftp is flushed at once, so psftp sees it without an
            // explicit Flush.
            psftp.StandardInput.AutoFlush = true;

            psftp.EnableRaisingEvents = true;
            // Exit sets the event, so an ExecuteCommand that is waiting wakes, sees HasExited and
            // leaves its loop.
            psftp.Exited += new System.EventHandler(psftp_Exited);

            // One thread per stream, because a blocking Read on one stream must not stop the other
            // from being drained.
            Thread output = new Thread(new ThreadStart(psftp_OutputData));
            Thread error = new Thread(new ThreadStart(psftp_ErrorData));

            output.Start();
            error.Start();

            try
            {
                prov.Logger.Debug("Trying to connect for SendFile {0}", fileName);
                // Order is fixed: the put runs only after a successful cd, and quit is sent
                // whenever the connection succeeded. PutFile's result is not checked here; it only
                // shows up through the status fields.
                if(Connect())
                {
                    if(ChangeDirectory())
                        PutFile(fileName);
                    ExecuteCommand("quit");
                }
            }
            finally
            {
                prov.Logger.Debug("finally for SendFile {0}", fileName);
                // Runs after success or any exception. A psftp that is still running (for example
                // after a timeout) is killed, and an exception from Kill (such as the process
                // exiting meanwhile) is only logged.
                if (!psftp.HasExited)
                    try
                    {
                        psftp.Kill();
                    }
                    catch (System.Exception)
                    {
                        prov.Logger.Debug("Sendfile caught exception");
                    }
            }
        }

        void psftp_Exited(object sender, EventArgs e)
        {
            data.Set();
        }

        /// <summary>
        /// Read blocks until psftp writes or the stream ends. Up to 1024 characters are appended
        /// under the lock and the event is signalled. After each read, the loop waits up to one
        /// second for the process to exit and stops once it has.
        /// </summary>
        private void psftp_OutputData()
        {
            char[] buffer;
            int read;
            do
            {
                buffer = new char[1024];
                read = psftp.StandardOutput.Read(buffer, 0, 1024);
                lock (locker)
                {
                    if (read > 0)
                        output.Append(buffer, 0, read);
                }
                data.Set();

            } while (!psftp.WaitForExit(1000));
        }

        /// <summary>
        /// Same loop as psftp_OutputData, for standard error. This is where the host key question
        /// that ExecuteCommand answers arrives.
        /// </summary>
        private void psftp_ErrorData()
        {
            char[] buffer;
            int read;
            do
            {
                buffer = new char[1024];
                read = psftp.StandardError.Read(buffer, 0, 1024);
                lock (locker)
                {
                    if (read > 0)
                        error.Append(buffer, 0, read);
                }
                data.Set();

            } while (!psftp.WaitForExit(1000));
        }

        private bool Connect()
        {
            // Sends nothing and only waits for psftp's first prompt or exit. Known error texts in
            // the reply become WebExceptions; any other reply counts as connected.
            string resp = ExecuteCommand(null);
            if (resp.Contains("Host does not exist"))
                throw new WebException(
                    "Host does not exist", 
                    null, 
                    WebExceptionStatus.NameResolutionFailure, 
                    new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));

            if(resp.Contains("No route to host"))
                throw new WebException(
                    "No route to host",
                    null,
                    WebExceptionStatus.ConnectFailure, 
                    new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));

            // Both texts are treated as the same closed connection, reported as SendFailure with
            // ConnectionClosed.
            if (resp.Contains("connection abort") || resp.Contains("Server unexpectedly closed network connection"))
                throw new WebException(
                    "The underlying connection was closed: An unexpected error occurred on a send.",
                    null,
                    WebExceptionStatus.SendFailure, 
                    new SFtpWebResponse(uri, Method, FtpStatusCode.ConnectionClosed, string.Empty));

            if (resp.Contains("Fatal:"))
                throw new WebException(
                    "Fatal error",
                    null,
                    WebExceptionStatus.UnknownError,
                    new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));

            return true;
        }

        private bool ChangeDirectory()
        {
            // The file name is cut off the unescaped path. For example, "/in/a%20b.txt" gives file
            // "a b.txt" and path "/in/", so the command sent is cd "/in/".
            string file = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            path = path.Substring(0, path.Length-file.Length);
            string cmd = "cd \"" + path + "\"";
            string resp = ExecuteCommand(cmd);
            if (resp.Contains("connection abort") || resp.Contains("Server unexpectedly closed network connection"))
                throw new WebException(
                    "The underlying connection was closed: An unexpected error occurred on a send.",
                    null,
                    WebExceptionStatus.SendFailure,
                    new SFtpWebResponse(uri, Method, FtpStatusCode.ConnectionClosed, string.Empty));

            // A missing directory is not an exception. The status fields record it and SendFile
            // skips the put.
            if (resp.Contains("no such file or directory"))
            {
                statusCode = FtpStatusCode.ActionNotTakenFileUnavailable;
                statusDescription = "Failed to change directory";
                return false;
            }

            if (resp.Contains("directory is now"))
            {
                statusCode = FtpStatusCode.CommandOK;
                statusDescription = "Directory successfully changed";
                return true;
            }

            if (resp.Contains("Fatal:"))
                throw new WebException(
                    "Fatal error",
                    null,
                    WebExceptionStatus.UnknownError,
                    new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));

            // A reply matching none of the known texts throws, carrying the reply in the message.
            throw new ProtocolViolationException(string.Format("unknown resp: '{0}'", resp));
        }

        private bool PutFile(string fileName)
        {
            string file = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            string path = uri.AbsolutePath.Substring(0, uri.AbsolutePath.Length - file.Length);
            // An absolute local path keeps the put independent of psftp's working directory.
            string lfile = Path.GetFullPath(fileName);
            // The remote name is quoted as well, so a name with spaces stays whole.
            string cmd = "put \"" + lfile + "\" \"" + file + "\"";
            string resp = ExecuteCommand(cmd);
            if (resp.Contains("connection abort") || resp.Contains("Server unexpectedly closed network connection"))
                throw new WebException(
                    "The underlying connection was closed: An unexpected error occurred on a send.",
                    null,
                    WebExceptionStatus.SendFailure,
                    new SFtpWebResponse(uri, Method, FtpStatusCode.ConnectionClosed, string.Empty));

            // Denied writes are recorded in the status fields and returned as false, not thrown.
            if (resp.Contains("permission denied"))
            {
                statusCode = FtpStatusCode.ActionNotTakenFilenameNotAllowed;
                statusDescription = "Could not create file";
                return false;
            }

            // A reply beginning with "local:" counts as a completed transfer.
            if (resp.StartsWith("local:"))
            {
                statusCode = FtpStatusCode.ClosingData;
                statusDescription = "File receive OK";
                return true;
            }

            if (resp.Contains("Fatal:"))
                throw new WebException(
                    "Fatal error",
                    null,
                    WebExceptionStatus.UnknownError,
                    new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));

            throw new ProtocolViolationException(string.Format("unknown resp: '{0}'", resp));
        }

        /// <summary>
        /// Writes an optional command, then loops until a full prompt arrives, the process exits or
        /// a wait times out. Host key questions are answered along the way.
        /// </summary>
        private string ExecuteCommand(string cmd)
        {
            // A null or empty command writes nothing. Connect relies on this to just collect the
            // login output.
            if (!string.IsNullOrEmpty(cmd))
                psftp.StandardInput.WriteLine(cmd);

            while (!psftp.HasExited)
            {
                // A timed-out wait throws with ServiceTemporarilyNotAvailable, which
                // SFtpRequestStream.Close logs as a timeout.
                if (!data.WaitOne(Timeout, false))
                    throw new WebException(
                        "Timeout waiting for response",
                        null,
                        WebExceptionStatus.ReceiveFailure,
                        new SFtpWebResponse(uri, Method, FtpStatusCode.ServiceTemporarilyNotAvailable, string.Empty));

                string resp, err;
                lock (locker)
                {
                    resp = output.ToString();
                    err = error.ToString();

                    // psftp asks this when the host key is unknown; answering "y" caches the key,
                    // so a later connection to this host is checked against it.
                    if(err.EndsWith("Store key in cache? (y/n) "))
                    {
                        // Both buffers are cleared before answering, so the next check sees only
                        // text produced after the answer.
                        error.Length = 0;
                        output.Length = 0;
                        psftp.StandardInput.WriteLine("y");
                    }
                    else if (resp.EndsWith("\r\npsftp> "))
                    {
                        error.Length = 0;
                        output.Length = 0;
                        // The prompt "\r\npsftp> " is 9 characters long. For example, "Remote
                        // directory is now /in\r\npsftp> " returns "Remote directory is now /in".
                        return resp.Substring(0, resp.Length - 9);
                    }
                    else if (err.Contains("Unable to use key file"))
                    {
                        throw new WebException(
                            "Unable to use key file",
                            null,
                            WebExceptionStatus.ConnectFailure,
                            new SFtpWebResponse(uri, Method, FtpStatusCode.Undefined, string.Empty));
                    }
                }
            }

            // If psftp exits before a prompt, the collected error text is returned instead.
            // Callers then match texts such as "Fatal:" in it.
            lock (locker)
            {
                string err = error.ToString();
                return err;
            }
        }

        /// <summary>
        /// FileStream over the temporary upload file, whose Close performs the upload.
        /// </summary>
        private class SFtpRequestStream  : FileStream  
        {
            private SFtpWebRequest req;
            private bool closed;

            /// <summary>
            /// FileMode.Open requires the temporary file to exist already; it throws otherwise.
            /// </summary>
            public SFtpRequestStream  (SFtpWebRequest req, string file) : base(file, FileMode.Open)
            {
                this.req = req;
                this.closed = false;
            }

            public override void Close()
            {
                // A second Close, such as Dispose after an explicit Close, only logs and returns,
                // so the upload never runs twice.
                if (closed)
                {
                    prov.Logger.Debug("SFtpRequestStream.Close already CLOSED");
                    return;
                }
                // The file is closed first so its data is flushed and its handle released before
                // psftp reads it.
                base.Close();

                try
                {
                    prov.Logger.Debug("SFtpRequestStream.Close calling SendFile for {0}", this.Name);
                    req.SendFile(Name);
                }
                catch (WebException we)
                {
                    // The failure is logged according to its status code, then rethrown unchanged
                    // to the caller.
                    if (we.Response != null && we.Response is SFtpWebResponse)
                    {
                        SFtpWebResponse  resp = (SFtpWebResponse)we.Response;
                        if (resp.StatusCode == FtpStatusCode.ConnectionClosed)
                        {
                            prov.Logger.Error("SFtpRequestStream.Close Connection was closed.");
                        }
                        else if (resp.StatusCode == FtpStatusCode.ServiceTemporarilyNotAvailable )
                        {
                            prov.Logger.Error("SFtpRequestStream.Close timeout ServiceTemporarilyNotAvailable.");
                        }
                        else if (resp.StatusCode == FtpStatusCode.Undefined)
                        {
                            prov.Logger.Error("SFtpRequestStream.Close Undefined exception.");
                        }
                        else
                        {
                            prov.Logger.Error("SFtpRequestStream.Close unknown error.");
                        }
                    }
                    throw;
                }
                finally
                {
                    prov.Logger.Debug("SFtpRequestStream.Close Deleting tmp file {0}", this.Name);
                    // Runs on success and failure alike, so the temporary file is removed and the
                    // stream is marked closed either way.
                    File.Delete(Name);
                    closed = true;
                }

            }
        }
    }
}
