using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace SELREFEN.Util.Logging
{
    public class Log
    {
        public enum EntryType
        {
            Debug,
            Info,    // Expected normal operation event
            Warning, // Event that may need review or action
            Error    // Critical/Exceptional event, needs immediate review or action
        }

        public interface IHandler
        {
            EntryType LogLevel { get; set; }
            bool UseForLogFailures { get; set; }
            void Write(XmlDocument doc);
            bool WillLogEntry(EntryType level);
        }

        public delegate string GenLogText();

        public enum ErrorProcessingMode
        {
            ThrowException,
            Continue
        }

        private const int LOG_SHUTDOWN_FLUSH_TIMEOUT = 2000;

        public delegate bool LogEntryWriter(EntryType type, XmlDocument doc);

        private static readonly List<IHandler> handlers;
        private static IHandler defaultHandler;
        private static EntryType logLevel;
        private static ErrorProcessingMode errorProcessingMode;
        private static bool timeStampEntry;
        private static bool processEntry;
        private static bool threadEntry;
        private static string processName;
        /// <summary>
        /// This object guards the delegate assignment. Write and DisableAsynchWrites lock the
        /// current delegate instance instead.
        /// </summary>
        private static object writeToHandlersLocker; // Synchronize access to write to handlers (lock handlers when using)
        private static LogEntryWriter writeToHandlers;
        private static AsynchronousLogWriter asynchLogWriter;
        private static IHandler logFailureLogHandler;
        private static bool requestedAsyncLoggingShutdown; // Flag to syncronize shutdown requests
        private static object asyncLoggingShutdownLocker;
        /// <summary>
        /// Each thread computes its label once and caches it here.
        /// </summary>
        [ThreadStatic] private static string threadName = null;

        public static IHandler DefaultHandler
        {
            get { return defaultHandler; }
            set
            {
                // Removing the old handler first keeps a reassignment from leaving two default
                // handlers registered.
                if (defaultHandler != null) RemoveHandler(defaultHandler);
                defaultHandler = value;

                AddHandler(defaultHandler);
            }
        }

        public static void RestoreDefaults()
        {
			// Async logging needs to be stopped and waited to stop completely
			// before clearing handlers, setting default handlers, etc. b/c we may have
			// events from this test queued up to write using the async handlers from
			// previous test cases.
			AsyncWaitTillDone();
            DisableAsynchWrites();
			// Clearing the flag lets ShutdownAsyncLogging run again after a reset.
			requestedAsyncLoggingShutdown = false;
            
			ClearHandlers();

            SetLogLevel(EntryType.Info);
            SetErrorProcessingMode(ErrorProcessingMode.ThrowException);
            SetTimeStampEntry(true);
            SetProcessEntry(true);
            SetThreadEntry(false);
        }

        public static void AddHandler(IHandler handler)
        {
            if (handler == null) return;
            
            lock (handlers)
            {
                handlers.Add(handler);
            }

            // The most recently added handler marked UseForLogFailures becomes the fallback.
            // Removing it does not clear the fallback.
            if (handler.UseForLogFailures) logFailureLogHandler = handler;
        }

        public static void RemoveHandler(IHandler handler)
        {
            lock (handlers)
            {
                handlers.Remove(handler);
            }
        }

        public static void ClearHandlers()
        {
            lock (handlers)
            {
                handlers.Clear();
                // ClearHandlers keeps the default handler registered.
                if (defaultHandler != null) handlers.Add(defaultHandler);
            }
        }

        protected static XmlDocument MakeEmptyLogEntry(EntryType type)
        {
            var doc = new XmlDocument();

            doc.AppendChild(doc.CreateElement(type.ToString()));

            // Example of the stamp format: "3/05/2024 02:07:09.123 PM".
            if (timeStampEntry) doc.DocumentElement.SetAttribute("dateTime", DateTime.Now.ToString("M/dd/yyyy hh:mm:ss.fff tt"));
            if (processEntry && !string.IsNullOrEmpty(processName)) doc.DocumentElement.SetAttribute("process", processName);
            if (threadEntry)
            {
                // The label is fixed at first use, so renaming the thread later does not change
                // it.
                if (threadName == null) // First time in on this thread, setup thread name
                {
                    // A named thread shows as "Name(12)", an unnamed one as just "12".
                    threadName = Thread.CurrentThread.ManagedThreadId.ToString();
                    if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
                        threadName = Thread.CurrentThread.Name + "(" + threadName + ")";
                }
                doc.DocumentElement.SetAttribute("thread", threadName);
            }

            return doc;
        }

        public static void Write(EntryType type, XmlDocument doc)
        {
            //Only log specified level or greater
            if (!WillLogEntry(type)) return;

            XmlDocument theDoc = MakeEmptyLogEntry(type);
            // The caller's root element is copied in under a new root named after the level, so
            // the caller's document is not modified.
            theDoc.DocumentElement.AppendChild(theDoc.ImportNode(doc.DocumentElement, true));

            // Writes are serialized on the current writer delegate. When async mode swaps the
            // delegate, callers may briefly lock different objects.
            lock (writeToHandlers)
            {
                writeToHandlers(type, theDoc);
            }
        }

        public static void Write(EntryType type, string format, params object[] args)
        {
            //Only log specified level or greater
            if (!WillLogEntry(type)) return;

            XmlDocument doc = MakeEmptyLogEntry(type);
            doc.DocumentElement.InnerText = args.Length == 0 ? format : string.Format(format, args);

            lock (writeToHandlers)
            {
                writeToHandlers(type, doc);
            }
        }

        public static void Debug(Exception e)
        {
            if (!WillLogEntry(EntryType.Debug)) return;

            var msg = new StringBuilder();
            msg.AppendLine("Exception type: " + e.GetType());
            msg.AppendLine(e.Message);
            // The base exception is printed only when its type differs from the outer exception's
            // type.
            if (!e.GetBaseException().GetType().Equals(e.GetType()))
            {
                msg.AppendLine("Base Exception: " + e.GetBaseException());
            }

            // Stack traces are written from the outermost exception inward.
            do
            {
                msg.AppendLine(e.StackTrace);
                e = e.InnerException;
            }
            while (e != null);

            Write(EntryType.Debug, msg.ToString());
        }

        public static void Debug(XmlDocument doc)
        {
            Write(EntryType.Debug, doc);
        }

        public static void Error(XmlDocument doc)
        {
            Write(EntryType.Error, doc);
        }

        public static void Warning(XmlDocument doc)
        {
            Write(EntryType.Warning, doc);
        }

        public static void Info(XmlDocument doc)
        {
            Write(EntryType.Info, doc);
        }

        public static void Debug(string format, params object[] arg)
        {
            Write(EntryType.Debug, format, arg);
        }

        public static void Error(string format, params object[] arg)
        {
            Write(EntryType.Error, format, arg);
        }

        public static void Warning(string format, params object[] arg)
        {
            Write(EntryType.Warning, format, arg);
        }

        public static void Info(string format, params object[] arg)
        {
            Write(EntryType.Info, format, arg);
        }

        /// <summary>
        /// The level is checked first so that an expensive generator runs only when the entry will
        /// be logged.
        /// </summary>
        public static void Write(EntryType type, GenLogText generator)
        {
            //Only log specified level or greater
            if (!WillLogEntry(type)) return;

            // Generate Log Text and pass to writeLogTextHandler
            Write(type, generator());
        }

        public static void Debug(GenLogText generator)
        {
            Write(EntryType.Debug, generator);
        }

        public static void Info(GenLogText generator)
        {
            Write(EntryType.Info, generator);
        }

        public static void Warning(GenLogText generator)
        {
            Write(EntryType.Warning, generator);
        }

        public static void Error(GenLogText generator)
        {
            Write(EntryType.Error, generator);
        }

        public static void SetLogLevel(EntryType level)
        {
            logLevel = level;
        }

        public static bool WillLogEntry(Log.EntryType level) 
        {
            // Ordering follows the enum declaration: Debug < Info < Warning < Error.
            return level >= logLevel;
        }

        public static void SetErrorProcessingMode(ErrorProcessingMode mode)
        {
            errorProcessingMode = mode;
        }

        /// <summary>
        /// Calling this while async mode is already on replaces the writer without closing the
        /// previous one.
        /// </summary>
        public static void EnableAsynchWrites(ThreadPriority priority = ThreadPriority.BelowNormal,
                                              int queueDepthLimit = 10000,
                                              AsynchronousLogWriter.QueueFullProcessingOption queueFullProcessingOption =
                                                  AsynchronousLogWriter.QueueFullProcessingOption.Drop,
                                              Action cancelCallback = null)
        {
            // Create Asynch Writer Instance
            asynchLogWriter = new AsynchronousLogWriter(WriteToHandlers_,
                                                        priority,
                                                        queueDepthLimit,
                                                        queueFullProcessingOption,
                                                        AsynchronousLogWriter.ThreadFailureOption.DoNothing);

            // Divert WriteToHandlers function to be the Asynch Writer's enqueue
            SetWriteToHandlers(asynchLogWriter.EnqueueLogEntry);

            // Start Queue and dispatch thread
            asynchLogWriter.Start(cancelCallback);
        }

        private static void SetWriteToHandlers(LogEntryWriter writer)
        {
            lock (writeToHandlersLocker)
            {
                writeToHandlers = writer;
            }
        }

        public static bool AsynchWritesAreEnabled
        {
            get { return (asynchLogWriter != null); }
        }

        public static void DisableAsynchWrites()
        {
            if (AsynchWritesAreEnabled)
            {
                // Locking the current enqueue delegate stops new entries from being queued while
                // the writer is being replaced.
                lock (writeToHandlers)
                {
                    // Close Asynch Current Async operation will be aborted but queued async 
                    // event will remain that will be forwarded to the async log writer until the queue is released.
                    asynchLogWriter.Close();
                    asynchLogWriter = null; // Release its memory

                    // Set WriteToHandlers back to this class's writer
                    SetWriteToHandlers(WriteToHandlers_);
                }
            }
        }

        public static void SetTimeStampEntry(bool includeTimeStampEntry)
        {
            timeStampEntry = includeTimeStampEntry;
        }

        public static void SetProcessEntry(bool includeProcessEntry)
        {
            processEntry = includeProcessEntry;
            if (processEntry) processName = GetProcessName();
        }

        public static void SetThreadEntry(bool includeThreadEntry)
        {
            threadEntry = includeThreadEntry;
        }

        static Log()
        {
            handlers = new List<IHandler>();
            defaultHandler = null;
            logLevel = EntryType.Info;
            errorProcessingMode = ErrorProcessingMode.ThrowException;
            timeStampEntry = true;
            processEntry = true;
            threadEntry = false;
            processName = "Undetermined";
            writeToHandlersLocker = new object();
            logFailureLogHandler = null;
            requestedAsyncLoggingShutdown = false;
            asyncLoggingShutdownLocker = new object();

            // Replaces the "Undetermined" placeholder with the real process name.
            SetProcessEntry(processEntry);
            SetWriteToHandlers(WriteToHandlers_);
        }

        public static string GetProcessName()
        {
            string pname;

            // The entry assembly can be null, for example when the code is hosted from unmanaged
            // code.
            if (Assembly.GetEntryAssembly() != null)
                pname = Assembly.GetEntryAssembly().GetName().Name;
            else if (Process.GetCurrentProcess() != null)
                pname = Process.GetCurrentProcess().ProcessName;
            else
                pname = "Undetermined";

            return pname;
        }

        private static bool WriteToHandlers_(EntryType type, XmlDocument doc)
        {
            bool encounteredErrors = false;

            lock (handlers)
            {
                // Each handler filters by its own level in addition to the global level check.
                foreach (var handler in handlers.Where(h => h.WillLogEntry(type)))
                {
                    switch (errorProcessingMode)
                    {
                        // Try writing to log and report (to trace) any failures
                        case ErrorProcessingMode.Continue:
                            try
                            {
                                handler.Write(doc);
                            }
                            catch (Exception ex)
                            {
                                ReportLoggingFailure(handler, ex, doc);
                                encounteredErrors = true; // We'll return false on this attempt if any handler fails to log
                            }
                            break;

                        // This throws any errors it gets back to us.
                        case ErrorProcessingMode.ThrowException:
                        // In ThrowException mode, the first failing handler aborts the loop and
                        // later handlers get nothing.
                        default:
                            handler.Write(doc);
                            break;
                    }
                }
            }

            // Return false so the caller thinks the logger encountered failures and tries the event again.
            return encounteredErrors == false;
        }

        private static void ReportLoggingFailure(IHandler handler, Exception ex, XmlDocument doc)
        {
            // Log the failure
            Trace.TraceError("{0}: Log Handle Failure in Write(doc)\r\nException: {1}\r\nWhere doc = {2}",
                handler.GetType().Name, ex, doc.OuterXml);

            // Try writing to the log failure handler - that is a log handler that should have
            // access to resources other than those resources that are failing in the handler
            // that failed above (e.g., it could be a database handler where the logger failed
            // due to the database being down - having a failure log handler for a file or event
            // log then this attempt to log gives some chance this will be logged).
            if ((logFailureLogHandler != null) && (logFailureLogHandler != handler))
            {
                try
                {
                    // Setup a composite log entry including the handler type, the failure exception,
                    // and the entry that failed to write.
                    XmlDocument failureDoc = MakeEmptyLogEntry(EntryType.Error);
                    var handlerTypeElem = failureDoc.CreateElement("Handler");
                    handlerTypeElem.InnerText = handler.GetType().Name;
                    var exceptionElem = failureDoc.CreateElement("LoggingError");
                    exceptionElem.InnerText = ex.ToString();
                    var resultsElem = failureDoc.CreateElement("FailedEntry");
                    resultsElem.AppendChild(failureDoc.ImportNode(doc.DocumentElement, true));
                    failureDoc.DocumentElement.AppendChild(handlerTypeElem);
                    failureDoc.DocumentElement.AppendChild(exceptionElem);
                    failureDoc.DocumentElement.AppendChild(resultsElem);

                    // Write using the failure log handler
                    logFailureLogHandler.Write(failureDoc);
                }
                catch
                {   /* Oh well, it didn't work. */
                }
            }
        }

        public static void AsyncStop(bool immediateStop = true)
        {
            if (AsynchWritesAreEnabled)
                asynchLogWriter.Stop(immediateStop ? AsynchronousLogWriter.StopMethod.ImmediateStop : AsynchronousLogWriter.StopMethod.FlushAndStop);
        }

        public static bool AsyncWaitTillDone(int timeoutms = 0)
        {
            return AsynchWritesAreEnabled ? asynchLogWriter.WaitTillDone(timeoutms) : true;
        }

        public static bool ShutdownAsyncLogging(int shutdownTimeout = LOG_SHUTDOWN_FLUSH_TIMEOUT)
        {
            bool graceful = true;
            lock (asyncLoggingShutdownLocker)
            {
                // Only do once
                if (!requestedAsyncLoggingShutdown)
                {
                    // Set requested flag first, to prevent any subsequent actions done by a reentrant event 
                    // triggered during this shutdown method from reinitiating the shutdown sequence
                    requestedAsyncLoggingShutdown = true;

                    if (AsynchWritesAreEnabled)
                    {
                        // The message shows the default timeout, not shutdownTimeout. With 2000 ms
                        // it reports 2 secs.
                        Debug("Async Logging: Shutdown - Requesting flush and wait (max wait {0} secs))", LOG_SHUTDOWN_FLUSH_TIMEOUT / 1000);
                        AsyncStop(immediateStop: false); // Flushes queue
                        graceful = AsyncWaitTillDone(shutdownTimeout);
                        // Disabling happens even after a timeout, so later entries are written
                        // synchronously.
                        DisableAsynchWrites();
                        if (graceful)
                        {
                            Info("Async Logging: Async Log queue flushed and async thread stopped.");
                        }
                        else
                        {
                            Info("Async Logging: Async Log queue flush did not complete before {0} sec timeout.", LOG_SHUTDOWN_FLUSH_TIMEOUT / 1000);
                        }
                        Info("Async Logging: Switched to Synchronous Logging");
                    }
                    else
                    {
                        Debug("Non-Async Logging Shutdown: Nothing to do");
                    }
                }
            }

            return graceful;
        }

        public static T EnumParse<T>(string s) where T : struct
        {
            return EnumParse<T>(s, null);
        }

        public static T EnumParse<T>(string s, T? dflt) where T : struct
        {
            try
            {
                return (T)Enum.Parse(typeof(T), s);
            }
            catch
            {
                // Invalid or null input returns the default when one is given, and otherwise
                // throws ArgumentException.
                if (dflt != null) return dflt.Value;
                throw new ArgumentException(string.Format("Enum value '{0} for Enum Type {1} is not valid", s, typeof(T).Name));
            }
        }
    }
}
