/*
 * Job factory that records queue, type and constructor-argument triples. On every Make call it
 * creates one job per registration, whatever the request string, and pairs each job with its queue
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELREFEN.Util.JobProcessor.JobFactories
{
    public sealed class JobTypeFactory : IJobFactory
    {
        /// <summary>
        /// One registration: the queue the job goes to, the job type, and the arguments passed to
        /// its constructor.
        /// </summary>
        private class JobInfo
        {
            public String queue;
            public Type type;
            public Object[] args;
        }

        readonly List<JobInfo> factories = new List<JobInfo>();

        public void AddClassFactory(String queue, Type type, params Object[] ctorParams)
        {
            // Duplicates are kept, so registering the same type twice yields two jobs on each
            // Make.
            var factory = new JobInfo { queue = queue, type = type, args = ctorParams };
            factories.Add(factory);
        }

        /// <summary>
        /// Make a JobSpecification for each registered job type.
        /// </summary>
        /// <param name="workRequest"></param>
        /// <returns></returns>
        public IEnumerable<JobSpecification> Make(string workRequest)
        {
            var lst = new List<JobSpecification>(factories.Count);
            // Every call builds fresh instances; a registered type that does not implement IJob
            // fails the cast with InvalidCastException.
            lst.AddRange(from ji in factories
                         select new JobSpecification { JobQueue = ji.queue, Job = (IJob)Activator.CreateInstance(ji.type, ji.args) });
            return lst;
        }

    }
}
