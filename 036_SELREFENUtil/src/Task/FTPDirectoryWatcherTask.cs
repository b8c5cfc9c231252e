using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

using SELREFEN.Util.Timers;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// A DirectoryWatcherTask that watches a directory on an FTP node, and
    /// copies files from this directory to (another) location.
    /// </summary>
    public sealed class FTPDirectoryWatcherTask : DirectoryWatcherTask
    {
        private NetworkCredential myCred;   // Network Authentication
        private string url;                 // FTP directory to check.  This may 
        // be a directory or wildcard to a specific file.
        private string destDir;             // Copy destination for received files.
        private AbstractTimer timer;        // timer task runs when timer elapses.
        private string prevFileInfo;        // for checking whether file has changed.

        public FTPDirectoryWatcherTask(string user, string passwd,
                      string url, string destDir, AbstractTimer timer)
            : base(url, "")
        {
            // The password is masked in the details text.
            SetDetails(String.Format("FTPDirectoryWatcherTask({0}, {1}, {2}, {3}, {4})",
                        user, "****", url, destDir, timer));
            myCred = new NetworkCredential(user, passwd);
            this.url = url;
            this.destDir = Toolbox.GetFilePath(destDir);
            // Run is wired to every Elapsed event, so the timer must only be started by Start.
            this.timer = timer;  // NOTE: timer should NOT be started yet... 
                                 // it will start when we do.
            prevFileInfo = "";
            timer.Elapsed += (a, b) => Run();

        }

        public override void Start()
        {
            // The base starts first, then the timer, and only then is the start signalled.
            base.Start();
            timer.Start();
            SignalStart();
        }

        public override void Stop()
        {
            base.Stop();
            timer.Stop();
            SignalStop();
        }

        private void Run()
        {
            try
            {
                // Failures are logged and signalled here rather than thrown on the timer's thread.
                Run_();
            }
            catch (Exception ex)
            {
                Log.Error(String.Format("Unhandled Exception: {0}", ex));
                SignalException(ex);
            }
        }

        private void Run_()  // actual run function.
        {
            Stream respString = null;
            FileStream fileStream = null;
            String filename;
            String fullname;
            List<String> filesChangedList = new List<String>();
            List<String> filesAddedList = new List<String>();
            List<String> filesRemovedList = new List<String>();

            // Get the remote file info string
            var remoteFileInfo = GetRemoteFileInfo();

            // If there is a file, and file info has changed... (VERY simplisticly)
            if (remoteFileInfo.Length > 0 &&
                remoteFileInfo != prevFileInfo)
            {
                // Create an FtpWebReqeust
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
                // A download happens only when the LIST text is non-empty and differs from the
                // last tick. Any change in the listing, such as size or timestamp, counts.
                request.Credentials = myCred;
                request.Method = "RETR";  // "GET" is actually not a valid method.

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                respString = response.GetResponseStream();

                // The local name is the last segment of the URL path. A URL ending in "/" gives ""
                // and nothing is copied.
                filename = System.IO.Path.GetFileName(request.RequestUri.AbsolutePath);
                if (filename.Length > 0)
                {
                    fullname = destDir + "\\" + filename;
                    try
                    {
                        // File.Create overwrites an existing copy in destDir.
                        fileStream = File.Create(fullname);
                        byte[] buff = new byte[4096];
                        while (true)
                        {
                            var count = respString.Read(buff, 0, buff.Length);
                            if (count == 0)
                                break;
                            fileStream.Write(buff, 0, count);
                        }
                    }
                    finally
                    {
                        if (respString != null)
                            respString.Close();
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            // The first download after an empty listing is reported as added, and
                            // later ones as changed.
                            if (prevFileInfo.Length == 0)
                                filesAddedList.Add(fullname);
                            else
                                filesChangedList.Add(fullname);
                        }
                    }
                }
            } // end if (fileInfoChanged)
            // This is updated even without a download. A failed LIST stores "", so the next
            // successful download is reported as added.
            prevFileInfo = remoteFileInfo;
            // Called on every tick, even when all three lists are empty.
            OnFilesChanged(filesAddedList, filesChangedList, filesRemovedList);
        } // end function Run_

        /// <summary>
        /// Get a listing of the remote directory contents.
        /// </summary>
        private String GetRemoteFileInfo()
        {
            // Returns "" when the request fails, so Run_ skips the download for this tick.
            String result = "";
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = "LIST";
            request.Credentials = myCred;
            FtpWebResponse response;
            try
            {
                response = (FtpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to access FTP Url {0}: {1}", url, ex.Message);
                return result;
            }
            StreamReader reader = new StreamReader(response.GetResponseStream());

            result = reader.ReadToEnd();

            if (reader != null) reader.Close();

            return result;
        }

    } // end class 

}
