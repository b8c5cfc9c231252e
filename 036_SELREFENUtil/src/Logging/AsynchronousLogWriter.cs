using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

namespace SELREFEN.Util.Logging
{
    /// <summary>
    /// Provides a thread queue to asynchronously handle log output
    /// </summary>
    public class AsynchronousLogWriter : Disposable
    {
        public enum QueueFullProcessingOption { Block, Drop };
        public enum ThreadFailureOption { RestartThread, DoNothing };
        public enum StopMethod { ImmediateStop, FlushAndStop };

        /// <summary>
        /// Upper bound on how long disposal waits for the consumer thread to finish before it
        /// releases the semaphores and the canceller.
        /// </summary>
        const int DISPOSETIME_SHUTDOWN_TIMEOUT = 500; // ms

        private class LogEntry
        {
            public DateTime EntryTime;
            public Log.EntryType Type;
            public XmlDocument Doc;
        }
        private StopMethod stopMethodRequested;
        private object stopMethodRequestedLocker = new object();
        private readonly Log.LogEntryWriter entryWriter;
        /// <summary>
        /// Signalled while no consumer thread is running. Start resets it and the consumer's
        /// cleanup sets it again, so IsRunning and WaitTillDone both read this event.
        /// </summary>
        private readonly ManualResetEvent IsDone = new ManualResetEvent(true);
        private Queue<LogEntry> logQueue = new Queue<LogEntry>();
        // policy and resource limits
        private readonly int queueDepthLimit = 10000;
        private readonly int maxBatchSize = 1000;
        private readonly ThreadPriority consumerThreadPriority = ThreadPriority.BelowNormal;
        private readonly ThreadFailureOption threadFailureOption;
        private readonly int threadRestartLimit;
        private readonly QueueFullProcessingOption queueFullProcessingOption = QueueFullProcessingOption.Drop;

        private Thread consumerThread = null;
        protected SemaphoreSlim queueInSemaphore = null;
        protected SemaphoreSlim queueOutSemaphore = null;
        protected CancellationTokenSource consumerCanceller = null;

        /// <summary>
        /// Only queueDepthLimit sizes the entry semaphore. maxBatchSize and threadRestartLimit are
        /// stored here, but the methods shown never read them.
        /// </summary>
        public AsynchronousLogWriter(
            Log.LogEntryWriter entryWriter
            , ThreadPriority priority = ThreadPriority.BelowNormal
            , int queueDepthLimit = 10000
            , QueueFullProcessingOption queueFullProcessingOption = QueueFullProcessingOption.Drop
            , ThreadFailureOption threadFailureOption = ThreadFailureOption.DoNothing
            , int threadRestartLimit = 5
            , int maxBatchSize = 1000)
        {
            if (entryWriter == null) throw new ArgumentNullException("entryWriter");
            // RestartThread is refused here, so the restart path in EnqueueLogEntry cannot be
            // reached through this constructor.
            if (ThreadFailureOption.RestartThread == threadFailureOption) throw new NotImplementedException("Restart Thread not supported in this version");
            this.entryWriter = entryWriter;
            this.consumerThreadPriority = priority;
            this.queueFullProcessingOption = queueFullProcessingOption;
            this.queueDepthLimit = queueDepthLimit;
            this.maxBatchSize = maxBatchSize;
            this.threadFailureOption = threadFailureOption;
            this.threadRestartLimit = threadRestartLimit;
        }


        protected override void DisposeManaged()
        {
            // Dispose always requests an immediate stop, so entries still in the queue may never
            // be written.
            StopMethod stop = StopMethod.ImmediateStop;
            Stop(stop);
            // The wait comes before the semaphores are disposed, so that a consumer still blocked
            // on them can exit first.
            if (!this.WaitTillDone(DISPOSETIME_SHUTDOWN_TIMEOUT))
            {
                // The consumer is still running and still uses the semaphores and the canceller.
                base.DisposeManaged();
                return;
            }
            if (queueInSemaphore != null)
            {
                queueInSemaphore.Dispose();
                queueInSemaphore = null;
            }
            if (queueOutSemaphore != null)
            {
                queueOutSemaphore.Dispose();
                queueOutSemaphore = null;
            }
            if (consumerCanceller != null)
            {
                consumerCanceller.Dispose();
                consumerCanceller = null;

            }
            base.DisposeManaged();
        }

        /// <summary>
        /// Terminate Queue Consumer Thread and Dispose of this object.
        /// </summary>
        public void Close()
        {
            Dispose(true);
        }


        /// <summary>
        /// Start Queue Consumer Thread
        /// </summary>
        public void Start() { Start(null); }

        /// <summary>
        /// This does nothing while the consumer is running. Every new start creates a fresh
        /// canceller and fresh semaphores, so a stopped writer can be restarted.
        /// </summary>
        public void Start(Action cancelCallback)
        {
            if (!this.IsRunning)
            {
                consumerThread = new Thread(this.LogQueueConsumer);
                consumerThread.IsBackground = true;
                consumerThread.Priority = consumerThreadPriority;

                // Flush is the default stop mode. An earlier ImmediateStop request is cleared so
                // it cannot carry over into the new run.
                this.StopMethodRequested = StopMethod.FlushAndStop;
                consumerCanceller = new CancellationTokenSource();
                if (cancelCallback != null) consumerCanceller.Token.Register(cancelCallback);

                // The entry semaphore starts with queueDepthLimit free slots. Each enqueue takes
                // one slot and each dequeue gives one back.
                queueInSemaphore = new SemaphoreSlim(queueDepthLimit);
                // The output semaphore counts queued entries that are waiting for the consumer, so
                // it starts at zero.
                queueOutSemaphore = new SemaphoreSlim(0);
                consumerThread.Start();
                // The event is reset after the thread starts. A thread that exits at once can
                // therefore leave IsDone unsignalled.
                IsDone.Reset();
            }
        }


        public bool IsRunning
        {
            // The event is read with a zero timeout, which tests it without blocking.
            get { return (consumerThread != null && !IsDone.WaitOne(0)); }
        }
        
        public bool IsQueueFull { get { return this.queueDepth >= queueDepthLimit; } }


        /// <summary>
        /// Waits till thread is done or query times-out.
        /// </summary>
        /// <param name="timeoutInMs">Wait timeout (wait forever if timeout == Timeout.Infinite)</param>
        /// <returns>
        /// True if thread is done, false if call times-out
        /// </returns>
        public bool WaitTillDone(int timeoutInMs)
        {
            // This returns true at once when no consumer thread is running.
            return IsDone.WaitOne(timeoutInMs);
        }

        /// <summary>
        /// Log xml from log entry
        /// </summary>
        /// <param name="type"></param>
        /// <param name="doc"></param>
        /// <returns>true if successful, false if not Restart Queue is prohibited</returns>
        public bool EnqueueLogEntry(Log.EntryType type, XmlDocument doc)
        {
            // handle thread unexpectedly terminated by policy constraints
            if (!this.IsRunning && threadFailureOption == ThreadFailureOption.RestartThread && !this.ForceRestart()) return false;

            switch (queueFullProcessingOption)
            {
                case QueueFullProcessingOption.Block:
                    return this.EnqueueLogEntryBlocking(type, doc);
                case QueueFullProcessingOption.Drop:
                default:
                    return this.EnqueueLogEntryDropping(type, doc);
            }
        }

        private bool EnqueueLogEntryBlocking(Log.EntryType type, XmlDocument doc)
        {
            // wait indefinitely for a place in the queue for this entry
            try
            {
                // Cancellation wakes blocked producers, so Stop never leaves a caller waiting on a
                // full queue.
                queueInSemaphore.Wait(consumerCanceller.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            // if wait was canceled, then we are being shutdown, don't try to log this entry
            if (consumerCanceller.IsCancellationRequested) return false;

            return this.EnqueueLogEntryInnards(type, doc);
        }

        private bool EnqueueLogEntryDropping(Log.EntryType type, XmlDocument doc)
        {
            // The zero timeout means a full queue rejects the entry at once and the caller gets
            // false.
            if (!queueInSemaphore.Wait(0)) return false; // we dropped the message

            return this.EnqueueLogEntryInnards(type, doc);
        }

        private bool EnqueueLogEntryInnards(Log.EntryType type, XmlDocument doc)
        {
            // The enqueue and the release of the output semaphore both happen under the queue
            // lock. The consumer therefore always finds at least as many entries as signals.
            lock (logQueue)
            {
                // The timestamp is taken at enqueue time, not when the entry is written.
                LogEntry newEntry = new LogEntry() { EntryTime = DateTime.Now, Type = type, Doc = doc };
                logQueue.Enqueue(newEntry);
                queueOutSemaphore.Release();
            }
            return true;
        }

        /// <summary>
        /// Tells Log queue consumer to Stop after logQueue is empty.
        /// </summary>
        /// <remarks>
        /// The logic here is unusual because of the combined needs for:
        ///     - stopping accepting things into the queue immediatly when a stop is received (otherwise if enqueuing 
        ///       continues stop will not happen until queue is drained)
        ///     - flushing the queue if requested
        ///     - avoiding blocking callers and still be able to flush the queue. To handle both these requirements
        ///       we use a cancellation token to give the consumer thread the instructions to stop, so that we don't
        ///       have to block the callers on a lock
        ///  The consequence of this is that the semaphores are posted into during stops to ensure that the thread,
        ///  will exit from a semaphore wait and exit. The data is protected by a lock though.
        /// </remarks>
        /// <seealso cref="StopMethod"/>
        private StopMethod StopMethodRequested
        {
            get
            {
                StopMethod result;
                lock (stopMethodRequestedLocker)
                {
                    result = this.stopMethodRequested;
                }
                return result;
            }
            set
            {
                lock( stopMethodRequestedLocker)
                {
                    this.stopMethodRequested = value;
                }
            }
        }

        /// <summary>
        /// Stop does not wait for the thread. Callers use WaitTillDone for that. Calling it before
        /// Start only records the mode.
        /// </summary>
        public void Stop(StopMethod stopMethod= StopMethod.ImmediateStop) 
        {
            this.StopMethodRequested = stopMethod;

            if( consumerCanceller != null)
            {
                consumerCanceller.Cancel();
            }
        }

        private int queueDepth { get { lock (logQueue) { return logQueue.Count; } } }

        /// <summary>
        /// Dequeues an entry from the log Entry queue. Call this method under lock.
        /// </summary>
        /// <returns></returns>
        private LogEntry DequeueLogEntry()
        {
            lock (logQueue)
            {
                // Re-entering the queue lock here works because Monitor locks are reentrant for
                // the same thread.
                if (this.queueDepth == 0) return null;
                LogEntry result = logQueue.Dequeue();
                queueInSemaphore.Release();

                return result;
            }
        }


        /// <summary>
        /// The whole queue is taken in one batch, and one slot per entry is returned to producers.
        /// For example, 37 queued entries release 37 slots.
        /// </summary>
        private LogEntry[] DequeueAllLogEntries()
        {
            lock (logQueue)
            {
                LogEntry[] result = logQueue.ToArray();
                if (result.Length > 0)
                {
                    logQueue.Clear();
                    queueInSemaphore.Release(result.Length);
                }
                return result;
            }
        }

        /// <summary>
        /// Log Entry Queue Processor.
        /// </summary>
        private void LogQueueConsumer()
        { 
            try
            { 
                // After cancellation the loop keeps going only in FlushAndStop mode and only while
                // entries remain.
                while (!consumerCanceller.IsCancellationRequested  || 
                    (StopMethod.FlushAndStop == StopMethodRequested && logQueue.Count != 0))
                {
                    try
                    {
                        // One wake-up drains the whole queue, so extra output-semaphore counts
                        // just cause later passes that find nothing.
                        this.queueOutSemaphore.Wait(this.consumerCanceller.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // thread cancelled while waiting on the semaphore. If that's an immediate stop, we exit, otherwise
                        // we fall through and flush the queue
                        if (StopMethod.ImmediateStop == StopMethodRequested)
                            break;
                    }
                    foreach(LogEntry entry in DequeueAllLogEntries())
                    {
                        // An immediate stop abandons the rest of the current batch.
                        if (StopMethod.ImmediateStop == StopMethodRequested && consumerCanceller.IsCancellationRequested) break;
                        try
                        {
                            // Exceptions from the writer are swallowed, so one failing entry never
                            // stops the consumer.
                            this.entryWriter(entry.Type, entry.Doc);
                        }
                        catch 
                        {

                        }

                    }

                }
            }
            finally
            {
                 // This runs on every exit, including a thread abort, and always signals IsDone.
                 LogQueueConsumerCleanUp(consumerCanceller.IsCancellationRequested);
            }
        }

        /// <summary>
        /// Thread clean-up handler (called only from LogQueueConsumer)
        /// </summary>
        /// <param name="intentionalExit">true = clean exit, false = thread aborted</param>
        private void LogQueueConsumerCleanUp(bool intentionalExit)
        {
            consumerThread = null;
            IsDone.Set();
            // Entries left behind are discarded only after a cancelled, intentional stop.
            if (intentionalExit)
                logQueue.Clear();
        }

        /// <returns>true if forcing the thread to re-start succeeded</returns>
        private bool ForceRestart()
        {
            // Only a thread in the Running state is aborted. In any other state the existing
            // reference is kept, and Start then does nothing while IsRunning is true.
            if (consumerThread != null && ThreadState.Running == consumerThread.ThreadState)
            {
                consumerThread.Abort();
                consumerThread = null;
                IsDone.Set();
            }
            Start();
            return true; 
        }



    }
}
