/*
 * Loads process settings from XML and applies them, either from one file or from a main file whose
 * top-level elements are overridden by a second file. Both paths deserialize with XmlSerializer
 * into the given type, which must be Config or a subclass because the result is cast to Config,
 * and then call DoConfiguration. DoConfiguration first pushes the logging settings into the static
 * Log class and registers one handler per LogHandlers entry. It then runs the virtual Configure,
 * so a subclass's own settings are applied after logging is set up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Configuration
{
    using SELREFEN.Util.Configuration.Logging;

    public class Config
    {
        /// <summary>
        /// Each XmlArrayItem names a concrete LogHandler subtype the serializer accepts inside the
        /// LogHandlers element, and an item of an unlisted type cannot be read.
        /// Logging.SMTPLogHandler resolves to the type in SELREFEN.Util.Configuration.Logging, not
        /// the SMTPLogHandler declared in SELREFEN.Util.Logging.
        /// </summary>
        [XmlArrayItem(typeof(LogFileLogHandler))]
        [XmlArrayItem(typeof(ConsoleLogHandler))]
        [XmlArrayItem(typeof(DebugLogHandler))]
        [XmlArrayItem(typeof(ErrorFloodHandler))]
        [XmlArrayItem(typeof(UdpSendLogHandler))]
        [XmlArrayItem(typeof(Logging.SMTPLogHandler))]
        [XmlArrayItem(typeof(FilteredLogHandler))]
        [Description("List of Log Handlers")]
        [Browsable(false)]
        [Category("Logging")]
        public List<LogHandler> LogHandlers { get; set; }

        /// <summary>
        /// The constructor sets no default here, so when the element is absent the level keeps the
        /// enum's zero value.
        /// </summary>
        [Description("The log level for the process.  Log entries below this level are not logged.")]
        [Category("Logging")]
        public Log.EntryType LogLevel { get; set; }

        [Category("Logging")]
        [Description("The mode by which the logger processes errors (Continue = swallows exceptions OR ThrowsExceptions (DEFAULT).")]
        public Log.ErrorProcessingMode LogErrorProcessingMode { get; set; }

        [Category("Logging")]
        [Description("Specifies that a timestamp will be applied to each log entry (Default=true)")]
        public bool LogIncludeTimeStampEntry { get; set; }

        [Category("Logging")]
        [Description("Specifies that a Process will be applied to each log entry (Default=true)")]
        public bool LogIncludeProcessEntry { get; set; }

        [Category("Logging")]
        [Description("Specifies that a Thread will be applied to each log entry (Default=false)")]
        public bool LogIncludeThreadEntry { get; set; }

        [Category("Logging")]
        [Description("Specifies that logging will be performed asynchronously (Default=false)")]
        public bool AsynchronousLogging { get; set; }

        [Description("The threading priority by which aysnchronous logging will be done (DEFAULT=BelowNormal).")]
        [Category("Logging")]
        public ThreadPriority AsynchronousLoggingPriority { get; set; }

        [Category("Logging")]
        [Description("The option for dealing with enqueue requests when asynchronous queue is full (Drop or Block) (DEFAULT=Drop).")]
        public AsynchronousLogWriter.QueueFullProcessingOption AsynchronousQueueFullProcessingOption { get; set; }

        [Category("Logging")]
        [Description("The option for dealing with enqueue requests when asynchronous queue is full (Drop or Block) (DEFAULT=Drop).")]
        public int AsynchronousQueueDepthLimit { get; set; }

        /// <summary>
        /// Logging is configured before Configure, so a subclass's Configure can already log with
        /// the configured level and handlers.
        /// </summary>
        public void DoConfiguration()
        {
            ConfigureLogging();
            Configure();
        }

        public static void ProcessConfig(string fileName, Type configType)
        {
            // The stream is closed once deserialization and DoConfiguration finish, including when
            // either of them throws.
            using (Stream stream = File.OpenRead(fileName))
            {
                XmlSerializer ser = new XmlSerializer(configType);
                var config = (Config)ser.Deserialize(stream);
                config.DoConfiguration();
            }
        }

        public static void ProcessConfig(string mainFileName, string mergeFileName, Type configType)
        {
            XmlDocument xmlConfig = new XmlDocument();
            XmlDocument xmlMergeConfig = new XmlDocument();
            // With no resolver, neither document fetches external DTDs or entities while loading.
            xmlConfig.XmlResolver = null;
            xmlMergeConfig.XmlResolver = null;

            xmlConfig.Load(mainFileName);       // Read in the main config file
            xmlMergeConfig.Load(mergeFileName); // Read in the merge config file

            //
            // Merge the config, with a preference to whatever
            // is in the merge file (e.g. Sender console file)
            //
            foreach (XmlNode node in xmlMergeConfig.DocumentElement.ChildNodes)
            {
                // Only add stuff that is an element
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                // 
                // First check to see if this node already exists
                // if so, then we simply want to replace it but we
                // cannot simply replace it since we are going to
                // be working with multiple documents, so we need
                // to import the merge node into our main xml document
                //
                XmlNode oldNode = xmlConfig.DocumentElement.SelectSingleNode(node.Name);
                // SelectSingleNode uses the element name as a relative XPath, so it finds only the
                // first direct child with that name, and the whole element is swapped along with
                // its children. For example, main <LogLevel>Info</LogLevel> plus merge
                // <LogLevel>Debug</LogLevel> gives Debug, while a main LogHandlers list absent
                // from the merge file is kept. If the merge file repeats a name, each copy
                // replaces the previous one, so the last copy wins.
                if (oldNode != null)
                {
                    xmlConfig.DocumentElement.ReplaceChild(xmlConfig.ImportNode(node, true), oldNode);
                }
                else
                {
                    xmlConfig.DocumentElement.AppendChild(xmlConfig.ImportNode(node, true));
                }
            }

            // The merged document is read through an XmlNodeReader, so it is deserialized in
            // memory and never written back to disk.
            using (XmlReader reader = new XmlNodeReader(xmlConfig))
            {
                XmlSerializer ser = new XmlSerializer(configType);
                Config config = (Config)ser.Deserialize(reader);
                config.DoConfiguration();
            }
        }

        /// <summary>
        /// XmlSerializer runs this constructor and then sets only the properties whose elements
        /// appear, so these values act as defaults for anything the file leaves out.
        /// </summary>
        public Config()
        {
            LogHandlers = new List<LogHandler>();
            LogErrorProcessingMode = Log.ErrorProcessingMode.ThrowException;
            LogIncludeTimeStampEntry = true;
            LogIncludeProcessEntry = true;
            LogIncludeThreadEntry = false;
            AsynchronousLogging = false;
            AsynchronousLoggingPriority = ThreadPriority.BelowNormal;
            AsynchronousQueueFullProcessingOption = AsynchronousLogWriter.QueueFullProcessingOption.Drop;
            AsynchronousQueueDepthLimit = 10000;
        }

        protected virtual void ConfigureLogging()
        {
            Log.SetLogLevel(LogLevel);
            Log.SetErrorProcessingMode(LogErrorProcessingMode);
            Log.SetTimeStampEntry(LogIncludeTimeStampEntry);
            Log.SetProcessEntry(LogIncludeProcessEntry);
            Log.SetThreadEntry(LogIncludeThreadEntry);

            // When asynchronous logging is off, the writer is explicitly disabled, so an earlier
            // asynchronous setup is turned off as well.
            if (AsynchronousLogging)
            {
                AsynchronousLogWriter.QueueFullProcessingOption qopt = AsynchronousQueueFullProcessingOption;
                int qDepth = AsynchronousQueueDepthLimit;
                Log.EnableAsynchWrites(AsynchronousLoggingPriority, qDepth, qopt);
            }
            else
            {
                Log.DisableAsynchWrites();
            }

            // Each configured entry builds its own handler through Make, and the built handlers
            // are registered with Log in list order.
            foreach (LogHandler handler in LogHandlers)
            {
                Log.IHandler writer = handler.Make();
                Log.AddHandler(writer);
            }
        }

        /// <summary>
        /// Hook for subclasses that runs after ConfigureLogging; it does nothing here.
        /// </summary>
        protected virtual void Configure() { }
    }
}
