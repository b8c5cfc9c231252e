using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using SELREFEN.I2.Util.Python;
using SELREFEN.I2.WCF;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using Config = SELREFEN.I2.Util.Config;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// II2Service: the controls of the process monitor (I2ServiceApp.Monitor) for the other
    /// applications, and the status document.
    /// </summary>
    public class I2ServiceWCFService : II2Service
    {
        public void RestartProcess(string name)
        {
            Log.Info("Restart of {0} requested", name);
            I2ServiceApp.Monitor.RestartProcess(name);
        }

        public void RestartProcesses()
        {
            Log.Info("Restart of all processes requested");
            I2ServiceApp.Monitor.RestartProcesses();
        }

        public void ShutdownAndRestartMachine()
        {
            Log.Info("Machine restart requested");
            I2ServiceApp.Monitor.ShutdownAndRestartMachine();
        }

        /// <summary>
        /// Writes the monitor's status document, with one statusScript element per status script
        /// (Config.StatusScriptsRoot/*.py): each script's Run(status) is given the document and
        /// its result is the element's text.
        /// </summary>
        public void WriteStatus(string path)
        {
            XmlDocument status = I2ServiceApp.Monitor.StatusDoc();
            if (Directory.Exists(Config.StatusScriptsRoot))
            {
                foreach (string script in Directory.GetFiles(Config.StatusScriptsRoot, "*.py"))
                {
                    object result = PythonRunner.RunScriptWithoutLeaking(script, status);
                    XmlElement element = status.CreateElement("statusScript");
                    element.SetAttribute("name", Path.GetFileName(script));
                    element.InnerText = Convert.ToString(result);
                    status.DocumentElement.AppendChild(element);
                }
            }
            status.Save(path);
        }

        public void InstallUpdates()
        {
            Log.Info("Install of the upgrades requested");
            RunUpdater("install");
        }

        public void InstallUpdate(string releaseName)
        {
            Log.Info("Install of release {0} requested", releaseName);
            RunUpdater("install", releaseName);
        }

        /// <summary>
        /// Runs the Updater (SELREFEN.I2.Updater.exe of the program folder) on a thread of its own
        /// and returns. It runs in this process, in an application domain of its own, because under
        /// Mono a named event is shared within its process only. When a package stops the client
        /// the Updater sets I2Install: the applications are stopped, it installs, and it starts
        /// them again through its ServiceController "TWCI2Service" (stubs/ServiceController). Its
        /// other events (I2InstallNoStop, I2NoInstall) leave the applications running.
        /// </summary>
        private static void RunUpdater(params string[] args)
        {
            new Thread(() =>
            {
                using (EventWaitHandle install = new EventWaitHandle(false, EventResetMode.ManualReset, "I2Install"))
                using (new EventWaitHandle(false, EventResetMode.ManualReset, "I2InstallNoStop"))
                using (new EventWaitHandle(false, EventResetMode.ManualReset, "I2NoInstall"))
                {
                    RegisteredWaitHandle stopping = ThreadPool.RegisterWaitForSingleObject(install, StopApplications, null, Timeout.Infinite, true);
                    AppDomain updater = AppDomain.CreateDomain("SELREFEN.I2.Updater");
                    updater.SetData("TWCI2Service", new ApplicationsService());
                    try
                    {
                        updater.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SELREFEN.I2.Updater.exe"), args);
                    }
                    catch (Exception e)
                    {
                        Log.Error("The updater failed: {0}", e);
                    }
                    stopping.Unregister(null);
                    AppDomain.Unload(updater);
                }
            }).Start();
        }

        private static void StopApplications(object state, bool timedOut)
        {
            try
            {
                Log.Info("Stopping the applications for the install");
                SimpleApp.TaskManager.StopTask(I2ServiceApp.Monitor);
            }
            catch (Exception e)
            {
                Log.Error("Stopping the applications failed: {0}", e);
            }
        }

        /// <summary>
        /// The service "TWCI2Service" as the Updater sees it: the applications of the process
        /// monitor, running while the monitor is one of the service's tasks.
        /// </summary>
        private class ApplicationsService : MarshalByRefObject, IService
        {
            public bool Running
            {
                get { return SimpleApp.TaskManager.Tasks.Contains(I2ServiceApp.Monitor); }
            }

            public void Start()
            {
                Log.Info("Starting the applications after the install");
                I2ServiceApp.Monitor = new I2ProcessMonitor(null);
                SimpleApp.TaskManager.StartTask(I2ServiceApp.Monitor);
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }

        /// <summary>
        /// The machine shuts down: the applications are stopped.
        /// </summary>
        public void ReceiveShutdownEvent()
        {
            Log.Info("Machine shutdown: stopping the processes");
            if (!I2ServiceApp.Monitor.IsStopCalled)
            {
                I2ServiceApp.Monitor.Stop();
            }
        }
    }
}
