using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util.JobProcessor
{
    /// <summary>
    /// The worker of one job queue: a thread that takes the queued contexts in order and runs
    /// them one at a time. A context marked parallel runs on a pool thread beside it.
    /// </summary>
    public sealed class JobRunner
    {
        private readonly Threading.JobQueue<JobContext> queue = new Threading.JobQueue<JobContext>();
        private readonly List<JobContext> running = new List<JobContext>();
        private Thread worker;

        public JobRunner(string name, bool useQGrouping)
        {
            Name = name;
            UseQGrouping = useQGrouping;
            Priority = ThreadPriority.Normal;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Kept as the queue was created; no queue of this system turns it on.
        /// </summary>
        public bool UseQGrouping { get; private set; }

        public ThreadPriority Priority { get; set; }

        public void Start()
        {
            worker = new Thread(Work) { Name = "JobRunner " + Name, IsBackground = true, Priority = Priority };
            worker.Start();
        }

        /// <summary>
        /// Lets the running job finish (up to a minute); jobs still queued are dropped and their
        /// waiters released.
        /// </summary>
        public void Stop()
        {
            queue.Release();
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join(TimeSpan.FromMinutes(1));
            }
            foreach (var ctx in queue.DequeueAll())
            {
                Finish(ctx);
            }
        }

        public void Enqueue(JobContext ctx)
        {
            queue.Enqueue(ctx);
        }

        /// <summary>
        /// Returns when the job has run; an exception of the job is thrown here again.
        /// </summary>
        public void EnqueueAndWait(JobContext ctx)
        {
            using (ctx.CompletedSignal = new AutoResetEvent(false))
            {
                queue.Enqueue(ctx);
                ctx.CompletedSignal.WaitOne();
            }
            if (ctx.Failure != null)
            {
                throw ctx.Failure;
            }
        }

        /// <summary>
        /// The running jobs first, then the queued ones in order.
        /// </summary>
        public List<JobContext> GetJobs()
        {
            List<JobContext> jobs;
            lock (running)
            {
                jobs = new List<JobContext>(running);
            }
            jobs.AddRange(queue.GetJobs());
            return jobs;
        }

        /// <summary>
        /// Removes the queued (not yet running) jobs that match; their waiters are released.
        /// </summary>
        public void RemoveAll(Predicate<JobContext> match)
        {
            lock (queue)
            {
                foreach (var ctx in queue.DequeueAll())
                {
                    if (match(ctx))
                    {
                        Log.Info("job queue {0}: removed job {1}", Name, ctx.Id);
                        Finish(ctx);
                    }
                    else
                    {
                        queue.Enqueue(ctx);
                    }
                }
            }
        }

        private void Work()
        {
            JobContext ctx;
            while ((ctx = queue.Dequeue()) != null)
            {
                if (ctx.IsParallel)
                {
                    var next = ctx;
                    ThreadPool.QueueUserWorkItem(state => RunJob(next));
                }
                else
                {
                    RunJob(ctx);
                }
            }
        }

        private void RunJob(JobContext ctx)
        {
            lock (running)
            {
                running.Add(ctx);
            }
            ctx.Running = true;
            try
            {
                Log.Debug("job queue {0}: running {1}", Name, ctx.Description);
                ctx.Job.Run(ctx);
            }
            catch (Exception e)
            {
                ctx.Failure = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.Error("job queue {0}: {1} failed: {2}", Name, ctx.Description, e);
            }
            finally
            {
                ctx.Running = false;
                lock (running)
                {
                    running.Remove(ctx);
                }
                Finish(ctx);
            }
        }

        private static void Finish(JobContext ctx)
        {
            try
            {
                ctx.Job.Dispose();
            }
            catch (Exception e)
            {
                Log.Warning("disposing job {0}: {1}", ctx.Id, e.Message);
            }
            if (ctx.CompletedSignal != null)
            {
                ctx.CompletedSignal.Set();
            }
        }
    }
}
