/*
 * Downloads a URL to a local file with WebClient and returns true on success. If the file is
 * optional and an FTP server reports it unavailable, the method returns false; any other
 * WebException is rethrown.
 */
using System;
using System.Net;


namespace SELREFEN.I2.Util
{
    class Ftp
    {
        internal static bool DownloadFile(string src, string dest, bool required)
        {
            prov.Logger.Info("Starting download of {0} to {1}", src, dest);
            WebClient cli = new WebClient();
            try
            {
                // The source is escaped first, so a path containing spaces is sent with them as
                // %20.
                cli.DownloadFile(Uri.EscapeUriString(src), dest);
                prov.Logger.Debug("Download of {0} to {1} completed", src, dest);
                return true;
            }
            catch (WebException webExcept)
            {
                if ( webExcept.Response != null && webExcept.Response is FtpWebResponse )
                {
                    FtpWebResponse response = (FtpWebResponse)webExcept.Response;
                    if ( ! required && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable )
                    {
                        prov.Logger.Debug("Download of {0} to {1} failed; file is not available.", src, dest);
                        return false;
                    }
                }
                throw webExcept;
            }
        }
    }
}
