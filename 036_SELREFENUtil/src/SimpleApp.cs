/*
 * Starts an application either as a Windows service or as a console process, chosen from the
 * command-line arguments. The static AppSupport has to be set by the app before Main runs; it
 * supplies the services to run and the Setup step. Setup registers a console control handler, Run
 * blocks on the shared TaskManager, and Stop, reached from the control handler or a failed Setup,
 * shuts down async logging and stops the tasks. Main logs any exception rather than letting it
 * escape.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

using SELREFEN.Util;
using SELREFEN.Util.Task;
using SELREFEN.Util.Logging;
using SELREFEN.Util.WindowsService;

namespace SELREFEN.Util
{
    public class SimpleApp
    {
        /// <summary>
        /// Shared by Run, which waits on it, and Stop, which stops all of its tasks.
        /// </summary>
        public static TaskManager TaskManager = new TaskManager();
        public static IAppSupport AppSupport = null;    // Required to be set by every app
        public static string ServiceName = null;
        public static string ConfigFile = null;
        public static string ConfigElement = null;
        private bool service = false;
        /// <summary>
        /// Held in a static field so the delegate registered with SetConsoleCtrlHandler stays
        /// referenced for the life of the process.
        /// </summary>
        private static Toolbox.HandlerRoutine HR;

        public static void Main(string[] args)
        {
            try
            {
                // No arguments, or a first argument other than "/c", selects service mode: "Main"
                // runs as a service with ConfigElement "Main", while "/c settings.xml Main" runs
                // as a console app with that file and element.
                if (args.Length == 0 || (args.Length > 0 && args[0] != "/c"))
                {
                    // First, allow an override to the ConfigElement
                    //      This is used for INSTALLING services where the
                    //      application doesn't even have an assigned valid config file yet
                    //      (Special scenario)
                    if (args.Length > 0)
                    {
                        System.Diagnostics.Trace.WriteLine("SETTING CONFIGELEMENT TO: " + args[0]);
                        ConfigElement = args[0];
                    }

                    // Service run
                    RunAsService();
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("RUNNING AS CONSOLE");
                    // Console Run
                    if (args.Length > 2)
                    {
                        // With just "/c" and no file, reading args[1] throws and the catch below
                        // logs it.
                        RunAsConsoleApp(args[1], args[2]);
                    }
                    else
                    {
                        RunAsConsoleApp(args[1]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Returns true once app setup and handler registration succeed; on failure it stops
        /// logging and tasks, tries to log, then appends the error to a CONFIG_ERROR file and
        /// returns false.
        /// </summary>
        public static bool Setup()
        {
            try
            {
                AppSupport.Setup();

                // Register console close handler
                HR = new Toolbox.HandlerRoutine(SimpleApp.Handler);
                Toolbox.SetConsoleCtrlHandler(HR, true);

                Log.Debug("Console Control Handler Setup", new string[0]);

                return true;
            }
            catch(Exception e)
            {
                // Log failures are swallowed so the file write in finally still runs.
                Stop();
                try{
                    Log.Error(String.Format("Setup Error: {0}", e.Message));
                    Log.Error(string.Format("Setup Error: {0}", e));
                }
                catch
                {
                }
                finally
                {
                    // The file is named after the app domain's friendly name without extension,
                    // e.g. "MyApp.exe" gives MyApp-CONFIG_ERROR.log under Logs\Errors.
                    string logFile = string.Format("Logs\\Errors\\{0}-CONFIG_ERROR.log", Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));
                    string logText = string.Format("[{0}] Exception {1}: {2}\n", DateTime.Now, e.Message, e.ToString());
                    File.AppendAllText(Toolbox.GetFilePath(logFile), logText);
                }

                return false;
            }
        }
 
        /// <summary>
        /// Start just calls Run, so it blocks the caller the same way.
        /// </summary>
        public static void Start()
        {
            Run();
        }

        public static void Run()
        {
            try
            {
                Log.Info("Running...", new string[0]);
                // Blocks the calling thread here until the TaskManager wait returns.
                TaskManager.Wait();
                Log.Info("Exiting...", new string[0]);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, new string[0]);
                Log.Error(e.ToString(), new string[0]);
            }
        }

        public static void Stop()
        {
            SELREFEN.Util.Logging.Log.ShutdownAsyncLogging(2000);
            TaskManager.StopAllTasks();
        }

        /// <summary>
        /// For Ctrl+C, Ctrl+Break, close and shutdown events it logs the event, calls Stop and
        /// returns true to report it handled; any other type returns false so the next handler in
        /// the chain receives it.
        /// </summary>
        public static bool Handler(Toolbox.CtrlTypes CtrlType)
        {
            string msg = "This message should never be seen!";
            bool fStop = false;

            switch(CtrlType)
            {
                case Toolbox.CtrlTypes.CTRL_C_EVENT:
                    msg = "A CTRL_C_EVENT was raised by the user.";
                    break;

                case Toolbox.CtrlTypes.CTRL_BREAK_EVENT:
                    msg = "A CTRL_BREAK_EVENT was raised by the user.";
                    break;

                case Toolbox.CtrlTypes.CTRL_CLOSE_EVENT:
                    msg = "A CTRL_CLOSE_EVENT was raised by the user.";
                    break;

                case Toolbox.CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    msg = "A CTRL_SHUTDOWN_EVENT was raised by the user.";
                    break;

                default:
                    fStop = true;
                    break;
            }

            if(fStop)
            {
                return false;
            }


            Log.Info(msg, new string[0]);
            Stop();
            return true;
        }

        public bool RunningAsService
        {
            get { return service; }
            set { service = value; }
        }

        private static void RunAsService()
        {
            ServiceBase[] ServicesToRun;

            // A ConfigElement taken from the command line selects the services; otherwise
            // AppSupport supplies its default set.
            ServicesToRun = (ConfigElement != null)
                                ? AppSupport.GetServices(ConfigElement)
                                : AppSupport.GetServices();

            // ServiceBase.Run blocks, handing control to the service control manager until the
            // services stop.
            ServiceBase.Run(ServicesToRun);
        }

        private static void RunAsConsoleApp(string cfgFile, string cfgElement)
        {
            // Prints the code base of the assembly defining the AppSupport type, identifying which
            // app was started.
            Console.WriteLine("[{0}] Starting as console app", AppSupport.GetType().Assembly.CodeBase);

            AutoResetEvent Blocker = new AutoResetEvent(false);
            SimpleServiceRunner Runner = new SimpleServiceRunner(cfgFile, cfgElement, false, Blocker);
            Runner.RunService();
        }

        private static void RunAsConsoleApp(string cfgFile)
        {
            RunAsConsoleApp(cfgFile, null);
        }
    }
}
