using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using SELREFEN.ProcessMonitor;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Base of the I2 services. Main creates the one I2App subclass of the program, runs its Setup
    /// with the command line ("/c &lt;I2AppConfig.xml&gt;"), waits until its tasks have stopped
    /// (Ctrl+C or SIGTERM stops them), then calls Stop and Shutdown. While it runs, the process
    /// answers the process monitor's Ping at net.tcp://localhost:&lt;RemotingPort&gt;/II2Process/.
    /// </summary>
    public abstract class I2App
    {
        protected static I2App instance;

        public static TaskManager TaskManager = new TaskManager();

        /// <summary>
        /// Kept so that the delegate handed to the console handler stays alive.
        /// </summary>
        private static Toolbox.HandlerRoutine ctrlHandler;

        private readonly bool highPriority;
        private ServiceHost processHost;

        protected I2App() : this(false)
        {
        }

        /// <summary>
        /// With highPriority the process asks for a higher scheduling priority (the render
        /// controller, whose commands are timed to the frame).
        /// </summary>
        protected I2App(bool highPriority)
        {
            this.highPriority = highPriority;
        }

        public static I2App Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Name of the log file under LogRoot.
        /// </summary>
        public string LogFileName { get; set; }

        /// <summary>
        /// Port of the II2Process endpoint that the process monitor pings.
        /// </summary>
        public string RemotingPort { get; set; }

        public static int Main(string[] args)
        {
            Type appType = Assembly.GetEntryAssembly().GetTypes()
                .Single(t => typeof(I2App).IsAssignableFrom(t) && !t.IsAbstract);
            instance = (I2App)Activator.CreateInstance(appType, true);

            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("Unhandled exception: {0}", e.ExceptionObject);
            ctrlHandler = ctrlType =>
            {
                Log.Info("{0} received, stopping", ctrlType);
                TaskManager.StopAllTasks();
                return true;
            };
            Toolbox.SetConsoleCtrlHandler(ctrlHandler, true);

            int exitCode = 0;
            try
            {
                instance.Setup(args);
            }
            catch (Exception e)
            {
                Log.Error("{0} setup failed: {1}", appType.Name, e);
                Console.Error.WriteLine("{0} setup failed: {1}", appType.Name, e.Message);
                exitCode = 1;
                TaskManager.StopAllTasks();
            }

            TaskManager.Wait();
            instance.Stop();
            instance.Shutdown();
            Environment.ExitCode = exitCode;
            return exitCode;
        }

        /// <summary>
        /// Loads the config file given with "/c", starts the log file and the II2Process endpoint.
        /// Subclasses set LogFileName and RemotingPort first, then start their tasks afterwards.
        /// </summary>
        protected virtual void Setup(string[] args)
        {
            int c = Array.IndexOf(args, "/c");
            if (c >= 0 && c + 1 < args.Length)
            {
                Config.LoadConfigFile(Toolbox.GetFilePath(args[c + 1]));
                Toolbox.SetRoot(Config.RootPath);
            }

            Directory.CreateDirectory(Config.LogRoot);
            Log.AddHandler(new LogFileLogHandler(Path.Combine(Config.LogRoot, LogFileName ?? Log.GetProcessName())));
            Log.Info("{0} starting: {1}", LogFileName, string.Join(" ", args));

            if (highPriority)
            {
                try
                {
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
                }
                catch (Exception e)
                {
                    Log.Warning("could not raise the process priority: {0}", e.Message);
                }
            }

            if (!string.IsNullOrEmpty(RemotingPort))
            {
                string address = string.Format("net.tcp://localhost:{0}/II2Process/", RemotingPort);
                processHost = new ServiceHost(typeof(ProcessService));
                processHost.AddServiceEndpoint(typeof(II2Process), new NetTcpBinding(), address);
                processHost.Open();
                Log.Info("II2Process endpoint open at {0}", address);
            }
        }

        /// <summary>
        /// Stops the tasks that are still running.
        /// </summary>
        protected virtual void Stop()
        {
            TaskManager.StopAllTasks();
        }

        /// <summary>
        /// Closes the II2Process endpoint and flushes the log.
        /// </summary>
        protected virtual void Shutdown()
        {
            if (processHost != null)
            {
                try
                {
                    processHost.Close();
                }
                catch (Exception)
                {
                    processHost.Abort();
                }
                processHost = null;
            }
            Log.Info("{0} stopped", LogFileName);
            Log.ShutdownAsyncLogging();
        }

        /// <summary>
        /// The process monitor's view of this process: it answers Ping, and drops its cached time
        /// zone and culture data when the time zone has changed.
        /// </summary>
        private class ProcessService : II2Process
        {
            public bool Ping()
            {
                return true;
            }

            public void SendRefreshCachedCultureInfo()
            {
                ReceiveRefreshCachedCultureInfo();
            }

            public void ReceiveRefreshCachedCultureInfo()
            {
                CultureInfo.CurrentCulture.ClearCachedData();
                TimeZoneInfo.ClearCachedData();
                Log.Info("cached culture and time zone data refreshed");
            }
        }
    }
}
