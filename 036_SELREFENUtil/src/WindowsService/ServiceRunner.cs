/*
 * Hosts an application in a separate AppDomain. RunService builds that domain with a copy of the
 * current evidence and loads into it every assembly the current domain has loaded. It then creates
 * an App.AppStub and an instance of the support type there, runs Setup, signals setupComplete, and
 * starts the stub only when Setup returned true. StopService and Dispose use the stub and domain
 * that RunService stored, so they must follow it.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.Remoting;


namespace SELREFEN.Util.WindowsService {
    [Obsolete("This class is now deprecated. Please use SimpleServiceRunner instead. No more AppDomains!")]
    public class ServiceRunner : IDisposable {

        private string config;
        private string configElement;
        private Type t;
        private App.AppStub stub;
        private AppDomain domain;
        private bool service;
        private AutoResetEvent setupComplete;

        private bool running;

        public ServiceRunner( string Config, Type supportType, bool asService, AutoResetEvent setupComplete ) {
            config = Config;
            this.configElement = string.Empty;
            t = supportType;
            service = asService;
            this.setupComplete = setupComplete;
        }

        public ServiceRunner( string Config, string ConfigElement, Type supportType, bool asService, AutoResetEvent setupComplete ) {
            config = Config;
            this.configElement = ConfigElement;
            t = supportType;
            service = asService;
            this.setupComplete = setupComplete;
        }

        public bool Running {
            get {
                return running;
            }
            set {
                running = value;
            }
        }

        public void RunService() {
            System.Security.Policy.Evidence currentEvidence = AppDomain.CurrentDomain.Evidence;
            System.Security.Policy.Evidence evidence = new System.Security.Policy.Evidence( currentEvidence );
            // The config string becomes the new domain's friendly name.
            AppDomain runningDomain = AppDomain.CreateDomain( config, evidence );
            runningDomain.UnhandledException += UnhandledException;
            foreach( Assembly a in AppDomain.CurrentDomain.GetAssemblies() ) {
                runningDomain.Load( a.GetName() );
            }

            {
                ObjectHandle objectHandle = runningDomain.CreateInstance( Assembly.GetExecutingAssembly().FullName, typeof( App.AppStub ).ToString() );
                App.AppStub stub = (App.AppStub)( objectHandle.Unwrap() );
                this.stub = stub;
                this.domain = runningDomain;
                stub.RunningAsService = service;

                {
                    objectHandle = runningDomain.CreateInstance( t.Assembly.FullName, t.ToString() );
                    IAppSupport appSupport = (IAppSupport)( objectHandle.Unwrap() );
                    // Running records Setup's result and is the only way callers learn whether the
                    // application started.
                    running = stub.Setup( config, configElement, appSupport );
                    // Set whether or not Setup succeeded, so a waiting thread should check Running
                    // afterwards.
                    setupComplete.Set();
                    if( running ) {
                        stub.Start();
                    }
                }
            }
        }

        private static void UnhandledException( object sender, UnhandledExceptionEventArgs e ) {
            // The log name comes from the friendly name of the domain running the handler, and
            // Toolbox.GetFilePath resolves the relative path.
            string path = string.Format( @"Logs\{0}-UH.log", Path.GetFileNameWithoutExtension( AppDomain.CurrentDomain.FriendlyName ) );
            string message = string.Format( "[{0}] Exception {1}: {2}\n", DateTime.Now,  e.ToString(), e.ExceptionObject.ToString() );
            File.AppendAllText( Toolbox.GetFilePath( path ), message );
        }

        public void StopService() {
            // Requires RunService to have stored the stub; after Dispose the stub is null.
            stub.Stop();
        }

        #region IDisposable Members

        public void Dispose() {
            // Unloading tears down the stub and the application together; the references are then
            // cleared.
            AppDomain.Unload( domain );
            this.stub = null;
            this.domain = null;
        }

        #endregion
    }
}
