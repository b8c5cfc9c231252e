/*
 * Starts the Executioner as a mono process on a fresh install tree and waits until port 8082
 * accepts connections. It then runs exec.exe once per work request, checking the printed text and
 * the exit code. A valid request prints queue status and exits 0, while a missing parameter or an
 * unknown job exits non-zero with the error text. Finally SIGTERM must stop the Executioner within
 * 20 seconds, and it must log that it stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.Jobs
{
    /// <summary>
    /// The Executioner and exec as their users run them: two mono processes over net.tcp.
    /// </summary>
    public class ExecutionerTests
    {
        /// <summary>
        /// Standard output is read to the end before WaitForExit so the child cannot stall on a
        /// full pipe. The request is quoted so its parentheses and commas reach exec as one
        /// argument.
        /// </summary>
        private static string Exec(string root, string request, out int exitCode)
        {
            using (var p = InstallTree.Mono("exec.exe", "-config: Config/I2AppConfig.xml \"" + request + "\"", root))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// Tries up to 100 connections 200 ms apart, about 20 seconds, and returns on the first
        /// that succeeds. The probe client is disposed at once.
        /// </summary>
        internal static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new TimeoutException("port " + port + " never opened");
        }

        [Fact]
        public void ExecRunsJobsOnTheExecutionerWhichStopsOnSigterm()
        {
            string root = InstallTree.Make();
            using (var executioner = InstallTree.Mono("SELREFEN.Executioner.exe", "/c Config/I2AppConfig.xml", root))
            {
                try
                {
                    WaitForPort(8082);
                    int rc;
                    string status = Exec(root, "getQueueStatus()", out rc);
                    Assert.Equal(0, rc);
                    Assert.Contains("<Queue name=\"Metadata\"", status);
                    // The running request appears in the status with an _OutFile argument that was
                    // not in the text passed to exec.
                    Assert.Contains("workRequest=\"getQueueStatus(_OutFile=", status);

                    Assert.Contains("QueueName required", Exec(root, "clearQueueJob()", out rc));
                    Assert.NotEqual(0, rc);
                    Assert.Contains("does not exist", Exec(root, "noSuchJob(A=1)", out rc));
                    Assert.NotEqual(0, rc);
                }
                finally
                {
                    // The kill sits in the finally so the process is signalled even when an assert
                    // above fails. SIGTERM rather than Kill lets the shutdown path run and write
                    // its log line.
                    Process.Start("kill", "-TERM " + executioner.Id).WaitForExit();
                }
                Assert.True(executioner.WaitForExit(20000), "the Executioner did not stop on SIGTERM");
                Assert.Contains("Executioner stopped", File.ReadAllText(Path.Combine(root, "Logs", "Executioner.log")));
            }
        }
    }
}
