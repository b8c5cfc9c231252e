using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SELREFEN.SE.Util;
using SELREFEN.Util;

namespace SELREFEN.ProcessMonitor
{
    /// <summary>
    /// The process monitor's settings, read from its XML file after it is checked against the
    /// schema (ProcessMonitorConfig.xsd, which requires every setting but OnStateChange).
    /// Durations and delays are in milliseconds.
    /// </summary>
    [XmlRoot("ProcessMonitorConfig")]
    public class Config
    {
        /// <summary>Port of the monitor's own II2Process endpoint.</summary>
        [XmlElement("ProcessMonitorWCFPort")]
        public int ProcessMonitorWCFPort;

        [XmlElement("StartupMode")]
        public int StartupMode;

        /// <summary>Pause after starting each application before starting the next.</summary>
        [XmlElement("StartupWait")]
        public int StartupWait;

        /// <summary>Uptime after which an application counts as started.</summary>
        [XmlElement("StartupDuration")]
        public int StartupDuration;

        /// <summary>Time the applications get to stop before they are killed.</summary>
        [XmlElement("ShutdownDuration")]
        public int ShutdownDuration;

        [XmlElement("ServiceModeAttempts")]
        public int ServiceModeAttempts;

        [XmlElement("RestartAttempts")]
        public int RestartAttempts;

        [XmlElement("MaxFailedPingCount")]
        public int MaxFailedPingCount;

        [XmlElement("AllowReboot")]
        public bool AllowReboot;

        /// <summary>Days an application runs before its scheduled restart; 0 means never.</summary>
        [XmlElement("AppRestartAfterDays")]
        public int AppRestartAfterDays;

        /// <summary>Delay before a restart, by the number of failed attempts.</summary>
        [XmlArray("RestartDelays"), XmlArrayItem("Delay")]
        public List<uint> RestartDelays;

        [XmlElement("OnStateChange")]
        public OnStateChangeHandler OnStateChange;

        /// <summary>The first mode is the fullest; each further one is a degraded set.</summary>
        [XmlArray("ServiceModes"), XmlArrayItem("ServiceMode")]
        public List<ServiceMode> ServiceModes;

        public class ServiceMode
        {
            [XmlAttribute("Name")]
            public string Name;

            [XmlElement("Application")]
            public List<Application> Applications;

            public bool HasApplication(string name)
            {
                return Applications.Exists(app => app.Name == name);
            }
        }

        public class Application
        {
            [XmlAttribute("Name")]
            public string Name;

            /// <summary>The executable, relative to the program folder (Toolbox.Root).</summary>
            [XmlAttribute("Path")]
            public string Path;

            [XmlAttribute("Arguments")]
            public string Arguments = "";

            /// <summary>Port of the application's II2Process endpoint; none means it is not pinged.</summary>
            [XmlAttribute("RemotingPort")]
            public string RemotingPort;

            /// <summary>Overrides AppRestartAfterDays when 0 or more.</summary>
            [XmlAttribute("RestartAfterDays")]
            public int RestartAfterDays = -1;

            /// <summary>An IProcess type ("Namespace.Class, Assembly") to create instead of a ConsoleProcess.</summary>
            [XmlAttribute("Type")]
            public string Type;

            public IProcess Create()
            {
                if (String.IsNullOrEmpty(Type))
                {
                    return new ConsoleProcess(Toolbox.GetFilePath(Path), Arguments);
                }
                return (IProcess)Activator.CreateInstance(System.Type.GetType(Type, true), true);
            }
        }

        public class OnStateChangeHandler
        {
            [XmlElement("StateChangeProcess")]
            public Runner StateChangeProcess;
        }

        /// <summary>An IRunner type ("Namespace.Class, Assembly") and the location it runs.</summary>
        public class Runner
        {
            [XmlAttribute("Type")]
            public string Type;

            [XmlAttribute("Location")]
            public string Location;

            public IRunner Create()
            {
                return (IRunner)Activator.CreateInstance(System.Type.GetType(Type, true), true);
            }
        }
    }
}
