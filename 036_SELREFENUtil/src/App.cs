/*
 * Hosts a program either as a Windows service or as a console app, chosen by Main from its
 * arguments. In service mode RunAsService asks the static AppSupport for ServiceBase instances,
 * passing ConfigElement when it is set, and hands them to ServiceBase.Run. In console mode a
 * ServiceRunner is built from args[1], plus args[2] when present, and the type of AppSupport. The
 * older path has Setup install a console control handler and Run block on the static TaskManager.
 * Handler then calls Stop, which stops all tasks on that same TaskManager. AppSupport must be
 * assigned before Main, Setup or RunAsService run, because each of them dereferences it.
 */
using System;
using System.Reflection;
using System.Threading;

using System.ServiceProcess;

using SELREFEN.Util.WindowsService;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.Util
{
	[Obsolete("This class is now deprecated. Please use SimpleApp instead. No more AppDomains!")]
	public class App
	{
		
		/* Stubs are no longer used as they are now unnessesary since we are no longer using AppDomains */
		
        #region Stub
        public class AppStub : MarshalByRefObject
        {
            bool service;
            public AppStub() { }
            /// <summary>
            /// A null lease makes a remoting object live for as long as the process does, so the
            /// proxy held across the AppDomain boundary is never disconnected by lease expiry.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
            public bool RunningAsService {get { return service; } set { service = value; }}
            public bool Setup(string configFile, IAppSupport support){
                // The element is passed as String.Empty rather than null, so RunAsService would
                // take the GetServices(ConfigElement) branch with an empty element.
                return Setup(configFile, String.Empty, support);
            }
            /// <summary>
            /// Copies its arguments into App's static fields before calling App.Setup, which calls
            /// AppSupport.Setup, so the support object must be stored first.
            /// </summary>
            public bool Setup(string configFile, string configElement, IAppSupport support)
            {
            	
                if (service) {
                	// Only in service mode does Toolbox.RootFromAssembly run, and it runs before
                	// the config path is resolved by Toolbox.GetFilePath.
                	Toolbox.RootFromAssembly();
                }
                ConfigFile = Toolbox.GetFilePath(configFile);
                ConfigElement = configElement;
                
                AppSupport = support;
                return App.Setup();
            }
            /// <summary>
            /// Blocks the caller inside App.Run until TaskManager.Wait returns.
            /// </summary>
            public void Start() {
                Run();
            }
            public void Stop() {
            	App.Stop();
            }
        }
		#endregion
        
		/* Stubs are no longer used as they are now unnessesary since we are no longer using AppDomains */
		#region deprecated methods
        public static IAppSupport AppSupport = null;
		
        public static string ServiceName, ConfigFile, ConfigElement;

        private static Toolbox.HandlerRoutine handlerRoutine;

        /// <summary>
        /// Returns false instead of throwing when AppSupport.Setup or the handler registration
        /// fails; the handler is only installed once support setup has succeeded.
        /// </summary>
        public static bool Setup()
        {
            try
            {
                AppSupport.Setup();

                // The handler delegate must stay referenced while native code can call it, so it
                // is held in a static field.
                handlerRoutine = Handler;
                Toolbox.SetConsoleCtrlHandler(handlerRoutine, true);
                return true;
            }
            catch (Exception ex)
            {
                // Failures while logging are swallowed here so that the false result still reaches
                // the caller.
                try
                {
                    Log.Error(ex.Message);
                    Log.Error(ex.ToString());
                }
                catch { }
                return false;
            }
        }

        public static void Run()
        {
            try
            {
                Toolbox.HandlerRoutine hr = Handler;
                Log.Info("Running...");
                // Blocks on the shared TaskManager; Handler, through Stop, stops all tasks on this
                // same instance.
                TaskManager.Wait();
                Log.Info("Exiting...");
                GC.KeepAlive(hr);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                Log.Error(ex.ToString());
            }
        }
		
        public static void Stop()
        {
            TaskManager.StopAllTasks();
        }

        /// <summary>
        /// Returns true for every control type, which tells Windows the event was handled, so its
        /// default handler does not end the process before Stop has run. A control type not listed
        /// keeps the placeholder message.
        /// </summary>
        public static bool Handler(Toolbox.CtrlTypes CtrlType)
        {
            string what = "This message should never be seen!";
            switch (CtrlType)
            {
                case Toolbox.CtrlTypes.CTRL_C_EVENT: what = "A CTRL_C_EVENT was raised by the user."; break;
                case Toolbox.CtrlTypes.CTRL_BREAK_EVENT: what = "A CTRL_BREAK_EVENT was raised by the user."; break;
                case Toolbox.CtrlTypes.CTRL_CLOSE_EVENT: what = "A CTRL_CLOSE_EVENT was raised by the user."; break;
                case Toolbox.CtrlTypes.CTRL_LOGOFF_EVENT: what = "A CTRL_LOGOFF_EVENT was raised by the user."; break;
                case Toolbox.CtrlTypes.CTRL_SHUTDOWN_EVENT: what = "A CTRL_SHUTDOWN_EVENT was raised by the user."; break;
            }
            Log.Info(what);
            Stop();
            return true;
        }
        #endregion
        
        
        public static TaskManager TaskManager = new TaskManager();
        public static void Main(string[] args)
        {
            try
            {
                // Traces: no arguments runs services with ConfigElement null; ["X"] runs services
                // with element "X"; ["/c","cfg"] uses the two-argument runner; ["/c","cfg","elem"]
                // uses the three-argument runner. A lone "/c" reaches args[1], throws, and the
                // exception is logged by the catch below.
                if (args.Length == 0 || (args.Length > 0 && args[0] != "/c"))
                {
                    if (args.Length > 0)
                    {
                        ConfigElement = args[0];
                    }
                    RunAsService();
                }
                else
                {
                    Console.WriteLine("[{0}] Starting as console app", AppSupport.GetType().Assembly.CodeBase);
                    AutoResetEvent serviceEvent = new AutoResetEvent(false);
                    ServiceRunner serviceRunner; 

                    if (args.Length > 2)
                    {
                        Log.Debug(String.Format("Starting configuration: {0} with {1}",args[1], args[2]));

                        serviceRunner = new ServiceRunner(args[1], args[2], AppSupport.GetType(), false, serviceEvent);
                    }
                    else
                    {
                        serviceRunner = new ServiceRunner(args[1], AppSupport.GetType(), false, serviceEvent);
                    }
                    serviceRunner.RunService();
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception: {0}", e.ToString());
            }
        }

        private static void RunAsService()
        {
            ServiceBase[] ServicesToRun;
            if (ConfigElement != null)
            {
                ServicesToRun = AppSupport.GetServices(ConfigElement);
            }
            else
            {
                ServicesToRun = AppSupport.GetServices();
            }
            // ServiceBase.Run blocks until the service control manager stops the services.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
