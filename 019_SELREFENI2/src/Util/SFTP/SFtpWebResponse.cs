using System;
using System.Net;

namespace SELREFEN.I2.Util.SFTP
{
    /// <summary>
    /// The outcome of an SFtpWebRequest: the FTP status that its transfer ended with.
    /// </summary>
    public class SFtpWebResponse : WebResponse
    {
        private readonly Uri uri;

        public SFtpWebResponse(Uri uri, string method, FtpStatusCode statusCode, string statusDescription)
        {
            this.uri = uri;
            Method = method;
            StatusCode = statusCode;
            StatusDescription = statusDescription;
        }

        public string Method { get; private set; }

        public FtpStatusCode StatusCode { get; private set; }

        public string StatusDescription { get; private set; }

        public override Uri ResponseUri
        {
            get { return uri; }
        }
    }
}
