using System;

using System.Threading;
using System.Diagnostics;
using System.IO;

namespace SELREFEN.Util.WindowsService
{
    /// <summary>
    /// ServiceRunner -
    /// Generic Service Runner.  This provides for command line
    /// operation, and also as a Windows Service,
    /// if the App is configured as such.  The SimpleApp object is used throughout.
    /// </summary>
    public class SimpleServiceRunner
    {
        string configFile;
        string configElement;
        bool service;
        AutoResetEvent setupComplete;


        public SimpleServiceRunner(string ConfigFile, string ConfigElement,
                  bool RunAsService, AutoResetEvent setupComplete)
        {
            configFile = ConfigFile;
            configElement = ConfigElement;
            service = RunAsService;
            this.setupComplete = setupComplete;
        }

        bool running;

        public bool Running { get { return running; } set { running = value; } }

        // This is designed to be run as a separate thread.
        public void RunService()
        {
            Trace.WriteLine(String.Format("In RunService() with ConfigFile {0} and ConfigElement {1}:",
                          configFile, configElement));

            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The handler is added on every call, so running this twice logs each unhandled
            // exception twice.
            currentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(UnhandledException);

            // This happens only as a service, and it must come before GetFilePath resolves the
            // config file path.
            if (service)
                Toolbox.RootFromAssembly();

            SimpleApp.ConfigFile = Toolbox.GetFilePath(configFile);
            SimpleApp.ConfigElement = configElement;

            running = SimpleApp.Setup();

            // Signalled whether or not Setup succeeded, and before Start, so a thread waiting on
            // setupComplete is always released.
            setupComplete.Set();

            if (running)
                SimpleApp.Start();
            // Otherwise, we just return
        }

        // We don't allow unhandled exception any other way.
        static void UnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            // The file is named from the domain's friendly name without extension, e.g.
            // "MyApp.exe" gives Logs\Errors\MyApp-UH.log. AppendAllText throws if the folder does
            // not exist.
            String errorLog =
                string.Format(@"Logs\Errors\{0}-UH.log", Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));
            var s = string.Format("[{0}] Exception {1}: {2}\n", DateTime.Now,
                  e, e.ExceptionObject);
            File.AppendAllText(Toolbox.GetFilePath(errorLog), s);
        }

        // allow the main Service to stop Running.
        public void StopService()
        {
            // This stops the static SimpleApp, which is shared by every runner.
            SimpleApp.Stop();
        }
    }
}
