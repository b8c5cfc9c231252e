using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;
using SELREFEN.Util.WindowsService;
using Config = SELREFEN.I2.Util.Config;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// The I2Service program: the Windows service "TWCI2Service", or with "/c &lt;I2AppConfig.xml&gt;"
    /// the same in the console (SimpleApp). It runs the process monitor over the applications of
    /// Config/ProcessMonitorConfig.xml and hosts II2Service at Config.I2Service.RemotingUri.
    /// </summary>
    public class I2ServiceApp : IAppSupport
    {
        /// <summary>The service's config, relative to the program folder.</summary>
        private const string ServiceConfigFile = "../../install/Config/I2AppConfig.xml";

        public static I2ProcessMonitor Monitor;

        public static void Main(string[] args)
        {
            SimpleApp.AppSupport = new I2ServiceApp();
            SimpleApp.ServiceName = "TWCI2Service";
            SimpleApp.Main(args);
        }

        /// <summary>
        /// The applications run in the install tree (RootPath) as when they are started by hand, so
        /// their "/c Config/I2AppConfig.xml" names this config; the monitor finds their programs in
        /// the program folder.
        /// </summary>
        public void Setup()
        {
            Config.LoadConfigFile(SimpleApp.ConfigFile);
            Directory.SetCurrentDirectory(Config.RootPath);
            Toolbox.RootFromAssembly();
            Directory.CreateDirectory(Config.LogRoot);
            Log.AddHandler(new LogFileLogHandler(Path.Combine(Path.GetFullPath(Config.LogRoot), "I2Service")));

            Monitor = new I2ProcessMonitor(null);
            SimpleApp.TaskManager.StartTask(new WCFTask(typeof(I2ServiceWCFService), typeof(II2Service), Config.I2Service.RemotingUri, new NetTcpBinding()));
            SimpleApp.TaskManager.StartTask(Monitor);
        }

        public ServiceBase[] GetServices()
        {
            return new ServiceBase[] { GetServiceInstance() };
        }

        public ServiceBase GetServiceInstance()
        {
            return new I2WindowsService(ServiceConfigFile, null);
        }

        public ServiceBase[] GetServices(String name)
        {
            return new ServiceBase[] { new I2WindowsService(ServiceConfigFile, name) };
        }
    }

    /// <summary>
    /// The Windows service "TWCI2Service" (the name ProjectInstaller registers).
    /// </summary>
    public class I2WindowsService : SimpleService
    {
        public I2WindowsService(string configFile, string configElement)
            : base(configFile, configElement)
        {
            ServiceName = "TWCI2Service";
        }
    }
}
