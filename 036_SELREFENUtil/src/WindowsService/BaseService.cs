/*
 * Runs a ServiceRunner on its own thread inside a Windows service and reports state changes to the
 * service control manager through the native SetServiceStatus call. OnStart reports start-pending,
 * launches the runner thread and waits on an event the runner is given, then reports running or
 * stopped according to the runner. OnStop asks the runner to stop, joins its thread, disposes it
 * and reports stopped.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;

using SELREFEN.Util.Logging;
using SELREFEN.Util.WindowsService;

namespace SELREFEN.Util.WindowsService {
    /// <summary>
    /// This class is no longer supported. No more AppDomains!
    /// </summary>
    [Obsolete("This class is now deprecated. Please use SimpleService instead. No more AppDomains!")]
    public class BaseService : System.ServiceProcess.ServiceBase
    {	
        private string ConfigFile;
        private string ConfigElement;
        private Type serviceType;
        private ServiceRunner runner;
        private Thread runnerThread;

        /// <summary>
        /// Values match the Win32 service state codes, which is why each is assigned explicitly
        /// rather than left in declaration order.
        /// </summary>
        private enum State
        {
            Stopped = 1,
            StopPending = 3,
            StartPending = 2,
            Running = 4,
            Paused = 7,
            PausePending = 6,
            ContinuePending = 5
        }

        /// <summary>
        /// Field order and uint sizes follow the native SERVICE_STATUS layout that SetServiceStatus
        /// reads.
        /// </summary>
        public struct SERVICE_STATUS
        {           
            public uint serviceType;            
            public uint currentState;            
            public uint controlsAccepted;            
            public uint win32ExitCode;            
            public uint serviceSpecificExitCode;            
            public uint checkPoint;            
            public uint waitHint;
        };

        /// <summary>
        /// Only currentState is ever set here; the other fields stay zero in every status report.
        /// </summary>
        private SERVICE_STATUS status;
        private System.ComponentModel.IContainer components;

        [DllImport("Advapi32.dll")]
        public static extern int SetServiceStatus(IntPtr hServ, ref SERVICE_STATUS pStat);

        /// <summary>
        /// Delegates with an empty config element.
        /// </summary>
        public BaseService(string configFile, Type type) : this(configFile, String.Empty, type)
        {
        }

        public BaseService(string configFile, string configElement, Type type)
        {
            ConfigFile = configFile;
            ConfigElement = configElement;
            serviceType = type;
            InitializeComponent();
        }

        /// <summary>
        /// Leaves config and runner type unset, so OnStart passes nulls to the ServiceRunner.
        /// </summary>
        public BaseService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string [] args)
        {
            IntPtr SCMHandle = this.ServiceHandle;
            status.currentState = (uint) State.StartPending;
            SetServiceStatus(SCMHandle, ref status);

            AutoResetEvent blocker = new AutoResetEvent(false);

            runner = new ServiceRunner(ConfigFile, ConfigElement, serviceType, true, blocker);

            runnerThread = new Thread(new ThreadStart(runner.RunService));
            runnerThread.Start();

            // OnStart does not return until the runner sets this event.
            blocker.WaitOne();

            // The runner's Running flag, read after the signal, decides whether the service is
            // reported running or stopped.
            status.currentState = (uint) ((runner.Running) ? State.Running : State.Stopped);
            SetServiceStatus(SCMHandle, ref status);
        }

        protected override void OnStop()
        {
            try
            {
                // Stop is requested, the runner thread joined, and only then is the runner
                // disposed, so it is not disposed while RunService is still executing.
                runner.StopService();
                runnerThread.Join();
                runner.Dispose();

                IntPtr SCMHandle = this.ServiceHandle;
                status.currentState = (uint)State.Stopped;
                SetServiceStatus(SCMHandle, ref status);
            }
            catch (Exception e)
            {
                // Errors are logged and the stopped status may go unreported, but runner is still
                // cleared below.
                Log.Error(e.ToString());
            }

            runner = null;
        }


        /// <summary>
        /// Disposes the designer container when called from Dispose, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();        
            this.ServiceName = "BaseService";
        }
        #endregion
    }
}
