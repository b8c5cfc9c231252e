using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Mono.Unix;
using Mono.Unix.Native;

namespace SELREFEN.Util
{
    /// <summary>
    /// Small helpers shared by the applications: paths relative to the install root, temporary
    /// files, date parsing, stream copying and the console control handler.
    /// </summary>
    public static class Toolbox
    {
        private static string root;

        /// <summary>
        /// Relative paths are resolved against this folder; until SetRoot or RootFromAssembly is
        /// called it is the current directory.
        /// </summary>
        public static string Root
        {
            get { return root ?? Directory.GetCurrentDirectory(); }
        }

        public static void SetRoot(string path)
        {
            root = path;
        }

        /// <summary>
        /// Makes the folder of the entry assembly the root (a service starts in the system folder).
        /// </summary>
        public static void RootFromAssembly()
        {
            Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            SetRoot(Path.GetDirectoryName(asm.Location));
        }

        /// <summary>
        /// An absolute path is returned as it is; a relative one is joined to the root.
        /// </summary>
        public static string GetFilePath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            {
                return path;
            }
            return Path.Combine(Root, path);
        }

        public static string GetTempFileName(string dir, string prefix)
        {
            return GetTempFileName(dir, prefix, ".tmp");
        }

        /// <summary>
        /// Creates an empty file with a unique name in dir (created if missing) and returns its path.
        /// </summary>
        public static string GetTempFileName(string dir, string prefix, string ext)
        {
            string folder = GetFilePath(dir);
            Directory.CreateDirectory(folder);
            while (true)
            {
                string file = Path.Combine(folder, prefix + Guid.NewGuid().ToString("N") + ext);
                try
                {
                    using (new FileStream(file, FileMode.CreateNew)) { }
                    return file;
                }
                catch (IOException)
                {
                    if (File.Exists(file)) continue;
                    throw;
                }
            }
        }

        /// <summary>
        /// Parses a time written in the given .NET format, e.g. "201101101100" with "yyyyMMddHHmm".
        /// </summary>
        public static DateTime StringToDateTime(string text, string format, bool isUtc)
        {
            DateTimeStyles style = isUtc
                ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal
                : DateTimeStyles.AssumeLocal;
            return DateTime.ParseExact(text.Trim(), format, CultureInfo.InvariantCulture, style);
        }

        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        #region console control handler

        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        [DllImport("kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool Win32SetConsoleCtrlHandler(HandlerRoutine handler, bool add);

        private static HandlerRoutine unixHandler;
        private static Thread signalThread;

        /// <summary>
        /// On Windows this is kernel32's SetConsoleCtrlHandler. Elsewhere Ctrl+C (SIGINT) reaches
        /// the handler as CTRL_C_EVENT and SIGTERM as CTRL_SHUTDOWN_EVENT.
        /// </summary>
        public static bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Win32SetConsoleCtrlHandler(handler, add);
            }
            if (!add)
            {
                if (unixHandler == handler) unixHandler = null;
                return true;
            }
            // mono-service runs a service in an application domain of its own and, as the service
            // control manager does, stops it on SIGINT or SIGTERM through OnStop alone.
            if (!AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                return true;
            }
            unixHandler = handler;
            lock (typeof(Toolbox))
            {
                if (signalThread == null)
                {
                    signalThread = new Thread(WaitForSignals) { IsBackground = true, Name = "Signals" };
                    signalThread.Start();
                    // Mono's Environment.Exit ends the process only once every other managed thread
                    // is suspended, which a thread serving a WCF call never is: the process ends
                    // here, after the exit handlers, with the exit code.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Stdlib.exit(Environment.ExitCode);
                }
            }
            return true;
        }

        private static bool Raise(CtrlTypes type)
        {
            HandlerRoutine h = unixHandler;
            return h != null && h(type);
        }

        /// <summary>
        /// Signals are watched with Mono's UnixSignal, which also works without a terminal (a
        /// service started by the process monitor gets Ctrl+C as SIGINT).
        /// </summary>
        private static void WaitForSignals()
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            while (true)
            {
                int which = UnixSignal.WaitAny(signals);
                if (!Raise(which == 0 ? CtrlTypes.CTRL_C_EVENT : CtrlTypes.CTRL_SHUTDOWN_EVENT))
                {
                    Environment.Exit(128 + (int)signals[which].Signum);
                }
            }
        }

        #endregion
    }
}
