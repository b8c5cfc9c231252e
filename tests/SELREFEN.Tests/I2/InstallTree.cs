using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SELREFEN.I2.Util;
using Xunit;

namespace SELREFEN.Tests.I2
{
    /// <summary>
    /// A copy of the shipped install tree in a temporary folder, loaded as the services load it.
    /// </summary>
    public static class InstallTree
    {
        public static readonly string Shipped = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "install"));
        public static readonly string Programs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin"));

        public static string Make()
        {
            string root = Path.Combine(Path.GetTempPath(), "i2-" + Path.GetRandomFileName());
            Copy(Shipped, root);
            string config = Path.Combine(root, "Config", "I2AppConfig.xml");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<RootPath>.</RootPath>", "<RootPath>" + root + "</RootPath>"));
            Config.LoadConfigFile(config);
            return root;
        }

        /// <summary>
        /// A program of the build started with mono in the given folder, as its user starts it; the
        /// caller reads its output.
        /// </summary>
        public static Process Mono(string program, string args, string workingDir)
        {
            return Process.Start(Info("mono", "\"" + Path.Combine(Programs, program) + "\" " + args, workingDir));
        }

        /// <summary>
        /// A shell script run in a network namespace of its own (the programs' fixed ports), in the
        /// given folder with a program of the build as $0; returns its output once it has ended.
        /// </summary>
        public static string InNetworkNamespace(string script, string program, string workingDir)
        {
            string args = "-rn sh -c '" + script.Replace("'", "'\\''") + "' \"" + Path.Combine(Programs, program) + "\"";
            using (var run = Process.Start(Info("unshare", args, workingDir)))
            {
                string output = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000));
                return output;
            }
        }

        private static ProcessStartInfo Info(string file, string args, string workingDir)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
