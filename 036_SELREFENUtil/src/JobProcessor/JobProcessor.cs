using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SELREFEN.Util.IdFactory;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

using ValGuid = System.UInt64;

namespace SELREFEN.Util.JobProcessor
{

	/// <summary>
	/// Holds the named job queues and job factories. It turns work requests into job contexts and
	/// places each on the queue its specification names. Because it is MarshalByRefObject, it can
	/// be called across application domains.
	/// </summary>
	public sealed class JobProcessor : MarshalByRefObject, IJobProcessor, ITask, IDescribable
	{
	    /// <summary>
	    /// Constructor for IJobProcessor.
        /// </summary>
        /// <returns></returns>
	    public JobProcessor() : this (string.Empty, string.Empty, new SimpleIdFactory(), null) { }

	    /// <summary>
	    /// Constructor for IJobProcessor.
        /// </summary>
        /// <param name="name">The name of the IJobProcessor</param>
	    public JobProcessor(string name) : this (name, string.Empty, new SimpleIdFactory(), null) {}

        /// <summary>
        /// Constructor for IJobProcessor.
        /// </summary>
        /// <param name="name">The name of the IJobProcessor</param>
        /// <param name="desc">The description of the IJobProcessor</param>
        public JobProcessor(string name, string desc) : this(name, desc, new SimpleIdFactory(), null) { }

        // Need to use a dictionary because the rule defs need references to specific queues.
		private readonly Dictionary <string, JobQueue> queues = new Dictionary <string, JobQueue> ();
        private readonly List<IJobFactory> factories = new List<IJobFactory>();

        /// <summary>
        /// Constructor for IJobProcessor.
        /// </summary>
        /// <param name="name">The name of the IJobProcessor</param>
        /// <param name="desc">The description of the IJobProcessor</param>
        /// <param name="idFactory">The IdFactory for generating Job Id's.</param>
        /// <param name="defaults">The factory supplying default request parameters.</param>
        public JobProcessor(string name, string desc, IIdFactory idFactory, IRequestDefaultsFactory defaults)
        {
            Name = name;
            Description = desc;
            this.idFactory = idFactory;
            Defaults = defaults;
            if (Defaults == null)
            {
                Defaults = new NoDefaultsFactory();
            }
        }

        /// <summary>
        /// The object's lifetime is infinite.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
	    {
	        // A null lease means the remoting proxy to this object never expires.
	        return null;
	    }

        /// <summary>
        /// Get IJobQueue by name.
        /// </summary>
        /// <param name="qName">The name of the IJobQueue.</param>
        /// <returns></returns>
        public IJobQueue GetQueue(string qName)
        {
            // Throws KeyNotFoundException for an unknown queue name.
            return queues[qName];
        }

        /// <summary>
        /// Get the list of all IJobQueue's.
        /// </summary>
        /// <returns></returns>
        public List<IJobQueue> GetQueues()
        {
            // Returns a new list, so the caller can change it without altering the processor's
            // queues.
            var values = queues.Values;
            var list = new List<IJobQueue>(values.Count);
            list.AddRange(values);
            return list;
        }

        /// <summary>
        /// The name of the JobProcessor.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The description of the JobProcessor.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// The details of the JobProcessor.
        /// </summary>
        public string Details { get { return string.Format ("JobProcessor({0})", Name); } }

        /// <summary>
        /// The RequestDefaultsFactory used by this object.
        /// </summary>
        public IRequestDefaultsFactory Defaults { get; set; }

        /// <summary>
        /// Safely adds a named JobQueue.
        /// </summary>
        /// <param name="qName">The name of the JobQueue</param>
        public void AddJobQueue(string qName)
		{
		    var jq = new JobQueue(qName, ThreadPriority.Normal, false);
		    // Dictionary.Add throws ArgumentException when the name is already registered, so each
		    // queue name can be added only once.
		    queues.Add(qName, jq);
		}

        /// <summary>
        /// Safely adds a named JobQueue.
        /// </summary>
        /// <param name="qName">The name of the JobQueue</param>
        /// <param name="priority">The thread priority of the Job Queue</param>
        /// <param name="useQGrouping">Whether the Job Queue groups its jobs.</param>
        public void AddJobQueue(string qName, ThreadPriority priority, bool useQGrouping = false)
        {
            var jq = new JobQueue(qName, priority, useQGrouping);
            queues.Add(qName, jq);
        }

        /// <summary>
        /// Adds a JobFactory to the list of Job Factories for Processor to use.
        /// </summary>
        /// <param name="factory"></param>
        public void AddJobFactory(IJobFactory factory)
        {
            factories.Add(factory);
        }

        /// <summary>
        /// Make a WorkRequest from the string parameters and Enqueue it.
        /// </summary>
        /// <param name="jobName">Name of the Job.</param>
        /// <param name="paramNames">The names of the Job's parameters.</param>
        /// <param name="paramValues">The values of the Job's parameters.</param>
        /// <param name="isParallelJob">Whether the Job may run in parallel.</param>
        public void Enqueue(string jobName, string[] paramNames, string[] paramValues, bool isParallelJob)
        {
            Enqueue(WorkRequestFactory.Make(jobName, paramNames, paramValues, isParallelJob));
        }

        /// <summary>
        /// Parse the string containing a series of WorkRequests into discrete WorkRequests and then Enqueue them.
        /// </summary>
        /// <param name="workRequest">The string containing WorkRequest definitions.</param>
        /// <param name="isParallelJob">Whether the Jobs may run in parallel.</param>
        /// <param name="propertyBag">Additional properties passed to the Jobs.</param>
        public void EnqueueJob(string workRequest, bool isParallelJob = false, Dictionary<string, string> propertyBag = null)
        {
            Enqueue(WorkRequestFactory.MakeListFromReqString(workRequest, isParallelJob, propertyBag));
        }

        /// <summary>
        /// Make a WorkRequest from the string parameters and EnqueueAndWait it.
        /// </summary>
        /// <param name="jobName">Name of the Job.</param>
        /// <param name="paramNames">The names of the Job's parameters.</param>
        /// <param name="paramValues">The values of the Job's parameters.</param>
        /// <param name="isParallelJob">Whether the Job may run in parallel.</param>
        public void EnqueueAndWait(string jobName, string[] paramNames, string[] paramValues, bool isParallelJob)
        {
            EnqueueAndWait(WorkRequestFactory.Make(jobName, paramNames, paramValues, isParallelJob));
        }

        /// <summary>
        /// Parse the string containing a series of WorkRequests into discrete WorkRequests and then EnqueueAndWait them.
        /// </summary>
        /// <param name="workRequest">The string containing WorkRequest definitions.</param>
        /// <param name="isParallelJob">Whether the Jobs may run in parallel.</param>
        /// <param name="propertyBag">Additional properties passed to the Jobs.</param>
        public void EnqueueJobAndWait(string workRequest, bool isParallelJob = false, Dictionary<string, string> propertyBag = null)
        {
            EnqueueAndWait(WorkRequestFactory.MakeListFromReqString(workRequest, isParallelJob, propertyBag));
        }

        /// <summary>
        /// Use the WorkRequest to name a JobQueue, make a Job for the queue and then Enqueue it.
        /// </summary>
        /// <param name="r">The WorkRequest to use as a template.</param>
        public void Enqueue(WorkRequest r)
        {
            // Each context is routed by the queue name it reports. An unknown name throws
            // KeyNotFoundException, and contexts already enqueued for this request stay queued.
            ActOn(r, ctx => { queues[ctx.JobQueueName(false)].Enqueue(ctx); });
        }

        /// <summary>
        /// Enqueue for each JobContext that was generated for the given list of WorkRequests.
        /// </summary>
        /// <param name="reqs">The list of WorkRequests to use as a template.</param>
	    public void Enqueue(IEnumerable<WorkRequest> reqs)
	    {
	        foreach (var wr in reqs)
            {
                Enqueue(wr);
            }
        }

        /// <summary>
        /// Uses WorkRequest to name a JobQueue, make a Job for the queue and then EnqueueAndWait it.
        /// </summary>
        /// <param name="r">The WorkRequest to use as a template.</param>
        public void EnqueueAndWait(WorkRequest r)
        {
           // Contexts are handled one after another, so each wait ends before the next context is
           // enqueued. A waiting caller is told when the request made no job at all.
           var contexts = GenerateJobContexts(r);
           if (contexts.Count == 0)
           {
               throw new InvalidOperationException(string.Format("No job for work request '{0}': the job or its queue does not exist", r));
           }
           contexts.ForEach(ctx => { queues[ctx.JobQueueName(false)].EnqueueAndWait(ctx); });
		}

        /// <summary>
        /// EnqueueAndWait for each JobContext that was generated for the given list of WorkRequests.
        /// </summary>
        /// <param name="reqs">The list of WorkRequests to use as a template.</param>
	    public void EnqueueAndWait(IEnumerable<WorkRequest> reqs)
	    {
	        foreach (var wr in reqs)
	        {
	            EnqueueAndWait(wr);
	        }
	    }

		/// <summary>
		/// Generate the Jobs for the WorkRequest and apply the action to each of them.
		/// </summary>
		/// <returns></returns>
		private void ActOn(WorkRequest r, Action<JobContext> action)
		{
            // A request for which no factory yields a job produces an empty list, so nothing is
            // enqueued.
            GenerateJobContexts(r).ForEach(action);
		}

	    private ValGuid GetId()
	    {
	        // Serializes access to the id factory, so concurrent enqueues never share a job id.
	        lock (idFactory)
	        {
	            return idFactory.GetNext();
	        }
	    }

	    private void MergeParameters(JobContext ctx, WorkRequest req)
	    {
	        // Defaults only replace keys the job already declares. Request parameters then
	        // overwrite or add any key. Property bag entries are added only when the key is still
	        // absent. For example, a default x=1 is ignored when the job has no x, while a request
	        // y=2 always wins over the job's y.
	        var dp = Defaults.Get(req.JobName);
            foreach (var kvp in dp.Where(kvp => ctx.Parameters.ContainsKey(kvp.Key)))
	        {
	            ctx.Parameters[kvp.Key] = kvp.Value;
	        }
	        foreach (var kvp in req.Parameters)
	        {
	            ctx.Parameters[kvp.Key] = kvp.Value;
	        }
	        if (req.PropertyBag != null)
	        {
	            foreach (var p in req.PropertyBag.Where(p => !ctx.Parameters.ContainsKey(p.Key)))
	            {
	                ctx.Parameters.Add(p.Key, p.Value);
	            }
	        }
	    }

        private JobContext CreateJobContext(WorkRequest req, JobSpecification jspec)
        {
            var id = GetId();
            var ctx = new JobContext
                          {
                              Id = id,
                              Job = jspec.Job,
                              WorkRequest = req.ToString(),
                              Description = string.Format("job {0} {1}", id, jspec.Job.Describe()),
                              Processor = this,
                              IsParallel = req.IsParallel
                          };
            ctx.SetJobSpecification(jspec);
            // The queue named by the job specification must already exist, or KeyNotFoundException
            // is thrown while the context is created.
            ctx.SetQueue(queues[jspec.JobQueue]);
            MergeParameters(ctx, req);
            return ctx;
        }

        private List<JobContext> GenerateJobContexts(WorkRequest wreq)
        {
            var ret = new List<JobContext>();
            // Every factory is asked. One failing factory is logged and the rest still run, so a
            // request can yield jobs from several factories.
            foreach (var factory in factories)
            {
                try
                {
                    var j = factory.Make(wreq.JobName);
                    if (j != null)
                    {
                        foreach (var ctx in j.Select(jobSpec => CreateJobContext(wreq, jobSpec)))
                        {
                            // Contexts are created lazily by Select, so each one is built,
                            // initialized and added in turn. An exception stops that factory's
                            // remaining jobs, while those already added are kept.
                            ctx.Job.Init(ctx);
                            ret.Add(ctx);
                        }
                    }
                }
                catch (Exception e)
                {
                    // If there is an exception, log it and continue.
                    Log.Error("error generating job from work request {0}, factory ({1}) error: {2}", wreq, factory.GetType().Name, e.ToString());
                }
            }
            if (ret.Count > 0)
            {
                // With ids 5 and 6 this builds "5 6 ", and the trailing space separates the ids
                // from "for" in the log message.
                var ids = ret.Aggregate("", (current, job) => current + job.Id + " ");
                Log.Info("Generated job(s): {0}for WorkRequest '{1}'", ids, wreq);
            }
            else
            {
                Log.Error("Failed to generate any job for WorkRequest '{0}'", wreq);
            }
            return ret;
        }

        //
        // ITask Implementation.
        //

        public event TaskEvent Started, Stopped;
		public event ExceptionEvent Exception;

        /// <summary>
        /// Started is raised before any queue runner starts, while Stop raises Stopped only after
        /// all runners have stopped.
        /// </summary>
        public void Start()
        {
            OnStart();
            foreach (var jq in queues.Values)
            {
                Log.Info("starting job queue: {0}", jq.Name);
                jq.JobRunner.Start();
            }
        }

        public void Stop()
        {
            foreach (var jq in queues.Values)
            {
                Log.Info("stopping job queue: {0}", jq.Name);
                jq.JobRunner.Stop();
            }
			OnStop();

        }

        private void OnStart()
        {
            if (Started != null) { Started(this); }
        }

        private void OnStop()
        {
            if (Stopped != null) { Stopped(this); }
        }

        private void OnException(Exception e)
        {
            if(Exception != null) { Exception(this, e); }
        }

        private readonly IIdFactory idFactory;
	}
}
