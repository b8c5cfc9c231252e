using System;
using System.IO;
using System.ServiceModel;
using System.Xml;
using SELREFEN.I2.Util.Python;
using SELREFEN.I2.WCF;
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
            Log.Warning("InstallUpdates: the updater is not installed");
            throw new FaultException("The updater is not installed: no updates installed");
        }

        public void InstallUpdate(string releaseName)
        {
            Log.Warning("InstallUpdate {0}: the updater is not installed", releaseName);
            throw new FaultException("The updater is not installed: release " + releaseName + " not installed");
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
