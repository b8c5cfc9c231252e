/*
 * Runs the Executioner as a mono process on a fresh install tree and drives it through
 * ExecutionerClient. A queue status request must be done with its output file readable. A
 * storeOCMMovieFile request must move the file into place and record it in the DAL. The
 * Executioner is always sent SIGTERM at the end.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.Misc
{
    /// <summary>
    /// ExecutionerClient against the Executioner run as its own process on a copy of the install tree.
    /// </summary>
    public class ExecutionerClientTests
    {
        private static void Wait(ExecutionerClient client)
        {
            // Keeps calling WaitForRequest(200) while it returns true, for at most 50 rounds,
            // about 10 seconds. IsDone must then hold.
            for (int i = 0; i < 50 && client.WaitForRequest(200); i++) { }
            Assert.True(client.IsDone);
        }

        [Fact]
        public void ARequestIsDoneOnceItsOutFileIsWrittenOrItHasLeftTheQueue()
        {
            string root = InstallTree.Make();
            using (var executioner = InstallTree.Mono("SELREFEN.Executioner.exe", "/c Config/I2AppConfig.xml", root))
            {
                try
                {
                    // This probe has no timeout exception: after 100 failed tries it falls
                    // through, and the first request fails instead.
                    for (int i = 0; i < 100; i++)
                    {
                        try { using (new TcpClient("127.0.0.1", 8082)) break; }
                        catch (SocketException) { Thread.Sleep(200); }
                    }
                    using (var status = new ExecutionerClient("getQueueStatus", new NameValueCollection(), true, true))
                    {
                        Wait(status);
                        Assert.Contains("<Queue name=\"Low\"", File.ReadAllText(status.OutputFileName));
                    }

                    string file = Path.Combine(root, "movie.ts"), location = Path.Combine(root, "OCM");
                    File.WriteAllText(file, "movie");
                    // FileName LOCM_Movie.ts is recorded under OCMMovie key LOCM_Movie, with the
                    // extension dropped.
                    Wait(new ExecutionerClient("storeOCMMovieFile", new NameValueCollection { { "Location", location }, { "FileName", "LOCM_Movie.ts" }, { "File", file } }, true));
                    Assert.True(File.Exists(Path.Combine(location, "LOCM_Movie.ts")));
                    // stored by this tree's Executioner
                    Assert.NotNull(new DataAccessLayer().Get("OCMMovie", "LOCM_Movie"));
                }
                finally
                {
                    // The kill runs in the finally so the process is signalled even after a failed
                    // assert. The 20-second wait is not asserted here.
                    Process.Start("kill", "-TERM " + executioner.Id).WaitForExit();
                    executioner.WaitForExit(20000);
                }
            }
        }
    }
}
