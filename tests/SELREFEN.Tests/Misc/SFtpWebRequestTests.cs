/*
 * Uploads a three-character text through SFtpWebRequest, which uses the psftp.exe copied into the
 * install tree, and checks both the FTP status code and the file written. The credentials name key
 * file i2.ppk, which is written into the managed config root first. An existing target folder
 * gives ClosingData and the file contents. A folder that doesn't exist gives
 * ActionNotTakenFileUnavailable.
 */
using System.IO;
using System.Net;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.SFTP;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.Misc
{
    /// <summary>
    /// SFtpWebRequest uploads through psftp.exe of the install tree: the stand-in in stubs/WindowsTools.
    /// </summary>
    public class SFtpWebRequestTests
    {
        /// <summary>
        /// The writer is disposed, closing the request stream, before GetResponse is asked for the
        /// status code. The timeout is 10 seconds.
        /// </summary>
        private static FtpStatusCode Upload(string uri)
        {
            var request = new SFtpWebRequest(uri);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential("i2", "i2.ppk");
            request.Timeout = 10000;
            using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write("zip");
            return ((SFtpWebResponse)request.GetResponse()).StatusCode;
        }

        [Fact]
        public void AnUploadIsPutWhereTheUriSaysAndAMissingFolderIsReported()
        {
            string root = InstallTree.Make();
            File.Copy(Path.Combine(InstallTree.Shipped, "..", "stubs", "WindowsTools", "psftp.exe"), Path.Combine(root, "psftp.exe"));
            File.WriteAllText(Path.Combine(Config.ManagedConfigRoot, "i2.ppk"), "key");
            string folder = Path.Combine(root, "uploads");
            Directory.CreateDirectory(folder);

            Assert.Equal(FtpStatusCode.ClosingData, Upload("sftp://localhost" + folder + "/playlist.zip"));
            Assert.Equal("zip", File.ReadAllText(Path.Combine(folder, "playlist.zip")));
            Assert.Equal(FtpStatusCode.ActionNotTakenFileUnavailable, Upload("sftp://localhost" + folder + "/none/playlist.zip"));
        }
    }
}
