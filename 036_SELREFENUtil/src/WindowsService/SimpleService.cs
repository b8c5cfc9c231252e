using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.WindowsService
{
    /// <summary>Base Service that someone can derive from to use the simple runner.</summary>
    public class SimpleService : ServiceBase
    {
        private System.ComponentModel.Container components = null;
        private string ConfigFile;
        private string ConfigElement;
        private System.Threading.Thread runnerThread;
        private SimpleServiceRunner runner;
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// 
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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

        /// <summary>Default Constructor</summary>
        public SimpleService(string configFile)
            : this(configFile, null)
        { }
        /// <summary>Constructor with a config file and an optional element</summary>
        public SimpleService(string configFile, string configElement)
        {
            Trace.WriteLine(String.Format("In Constructor of Simple Service with {0} and {1}", configFile, configElement));
            ConfigFile = configFile;
            ConfigElement = configElement;
            InitializeComponent();
        }

        /// <summary>Default Constructor</summary>
        public SimpleService()
        {
            Trace.WriteLine(String.Format("In DefaultConstructor of SimpleService"));
            InitializeComponent();
        }
        // note that we are only setup for 1 service running at a time; no ability to run more than one or deal with things like shared memory and whatnot
        /// <summary>Start the service thread for the ServiceRunner and handle any errors</summary>
        protected override void OnStart(string[] args)
        {
            Trace.WriteLine(String.Format("On Start of SimpleService:  {0} {1}", ConfigFile, ConfigElement));
            AutoResetEvent startedEvent = new AutoResetEvent(false);
            runner = new SimpleServiceRunner(ConfigFile, ConfigElement, true, startedEvent);
            // RunService runs on its own thread so that OnStart can return once startup is
            // signalled.
            runnerThread = new System.Threading.Thread(new System.Threading.ThreadStart(runner.RunService));
            runnerThread.Start();
            // Blocks OnStart until the runner signals the event, so the service is not reported as
            // started before the worker has tried to start.
            startedEvent.WaitOne();
            // After the signal, Running being false means the worker failed to start, so the
            // service stops itself instead of staying up with no worker.
            if (!runner.Running)
                Stop();
        }

        /// <summary>Stop the service thread for the ServiceRunner and handle any errors</summary>
        protected override void OnStop()
        {
            try
            {
                runner.StopService();
                // Join comes after StopService so OnStop returns only once the worker thread has
                // exited.
                runnerThread.Join();
            }
            catch (Exception exc)
            {
                // Errors are logged rather than rethrown, so OnStop still returns.
                SELREFEN.Util.Logging.Log.Error(exc.ToString());
            }
        }
    }
}
