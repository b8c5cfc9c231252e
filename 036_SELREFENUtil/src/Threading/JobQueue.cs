/*
 * A producer-consumer queue that pairs queued jobs with waiting consumers, called runners. Dequeue
 * registers a synchronous runner and blocks on its AutoResetEvent; DequeueAsync registers a runner
 * that delivers the job on the thread pool. Enqueue and every registration call ProcessOne, which
 * pairs the oldest runner with the oldest job. Release marks the queue as released and hands null
 * to every waiting runner; after that, Dequeue returns null and DequeueAsync callbacks receive
 * null. Locks are always taken in the order jobRunners, then jobQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SELREFEN.Util.Threading
{
    public class JobQueue<T> where T : class
    {
        public JobQueue() { }

        //Class for managing callbackss from the dequeue
        private abstract class JobRunner
        {
            protected JobRunner() { }
            public abstract void Run(T job);
        }

        //Callback runner
        private class AsyncJobRunner : JobRunner
        {
            private AsyncCallback callback;
            public AsyncJobRunner(AsyncCallback callback) { this.callback = callback; }
            public override void Run(T job)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(RunCallback), job);
            }
            private void RunCallback(Object state)
            {
                T job = (T)state;
                callback(job);
            }
        }

        // Job queue
        private Queue<T> jobQueue = new Queue<T>();
        //Job Runners
        private List<JobRunner> jobRunners = new List<JobRunner>();
        //Synchronous job runner
        private class SyncJobRunner : JobRunner
        {
            private T job;
            public override void Run(T job){
                // The job is stored before the event is set, so the waiter that WaitOne releases
                // reads the delivered value.
                this.job = job;
                are.Set();
            }
            public T WaitForJob(){
                are.WaitOne();
                return job;
            }
            private AutoResetEvent are = new AutoResetEvent(false);
        }
        
        public delegate void AsyncCallback(T job);
        public virtual void Enqueue(T job)
        {
            lock (jobQueue)
            {
                jobQueue.Enqueue(job);
            }
            ProcessOne();
        }

        /// <summary>
        /// Takes every queued job at once, bypassing any runners that are waiting.
        /// </summary>
        public virtual T[] DequeueAll()
        {
            T[] arr = null;

            lock (jobQueue)
            {
                arr = jobQueue.ToArray();
                jobQueue.Clear();
            }
            return arr;
        }

        public virtual T Dequeue()
        {
            ////Synchronous Callback
            SyncJobRunner sjr = new SyncJobRunner();
            lock (jobRunners)
            {
                if (this.released)
                {
                    return default(T);
                }
                
                jobRunners.Add(sjr);
            }
            ProcessOne();
            T job = sjr.WaitForJob();
            return job;
        }
        
        //Returns a snapshot of the (not in progress) jobs in the queue
        public virtual List<T> GetJobs(){
            List<T> jobs;
            lock(jobQueue){
                jobs = new List<T>(jobQueue);
            }
            return jobs;
        }

        /// <summary>
        /// Returns the runner as a ticket for CancelCallback. Once ProcessOne has matched the
        /// runner, cancelling has no effect because the runner is already removed. After Release,
        /// the callback is queued with null immediately.
        /// </summary>
        public virtual object DequeueAsync(AsyncCallback callback)
        {
            //Asynchronous callback
            JobRunner ajr = new AsyncJobRunner(callback);

            lock (jobRunners)
            {
                if (released)
                { // we are no longer processing any jobs. Send a null value back
                    ajr.Run(default(T));
                }
                else
                {
                    jobRunners.Add(ajr);
                }
            }
            ProcessOne();
            return ajr;
        }
        public int Length
        {
            // Reads Count without taking the lock, so the value can be stale under concurrent use.
            get { return jobQueue.Count; }
        }

        public void CancelCallback(object ticket)
        {
            JobRunner ajr = (JobRunner)ticket;
            lock (jobRunners)
            {
                jobRunners.Remove(ajr);
            }
        }

        private bool released = false;
        public void Release()
        {
            lock (jobRunners)
            {
                released = true;
                // Each waiting runner is removed before it runs, so every runner receives at most
                // one null.
                while (jobRunners.Count > 0)
                {
                    JobRunner jr = jobRunners[0];
                    jobRunners.RemoveAt(0);
                    jr.Run(default(T));
                }
            }
        }

        /// <summary>
        /// Pairs at most one runner with one job per call. Example: two Dequeue callers wait,
        /// Enqueue(A) hands A to the first, and the second keeps waiting. After Release, jobs that
        /// are enqueued stay queued, because only runners are taken here.
        /// </summary>
        private void ProcessOne()
        {
            //Find them a job
            T job = default(T);
            JobRunner jr = null;
            lock (jobRunners)
            {
                if (released)
                {// we are no longer processing any jobs. Send a null value back
                    if (jobRunners.Count > 0)
                    {
                        jr = jobRunners[0];
                        jobRunners.RemoveAt(0);
                    }
                }
                else
                {
                    lock (jobQueue)
                    {
                        if (jobRunners.Count > 0 && jobQueue.Count > 0)
                        {
                            jr = jobRunners[0];
                            jobRunners.RemoveAt(0);
                            job = jobQueue.Dequeue();
                        }
                    }
                }
            }
            if (jr != null)
            {
                // Runs outside the locks, so a runner's Run never executes while jobRunners or
                // jobQueue is held.
                jr.Run(job);
            }
        }
    }	
}
