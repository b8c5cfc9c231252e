/*
 * Names a job queue and hands all job work to a JobRunner created with the same name, priority and
 * grouping flag. Jobs enter only through the internal Enqueue methods. Remote callers can list
 * jobs as JobDetails snapshots and remove them by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SELREFEN.Util.JobProcessor
{
    public sealed class JobQueue : MarshalByRefObject, IJobQueue
    {

        public JobQueue(string name, System.Threading.ThreadPriority priority = ThreadPriority.Normal, bool useQGrouping = false)
        {
            Properties = new Dictionary<string, object>();
            Name = name;
            Priority = priority;
            JobRunner = new JobRunner(name, useQGrouping)
            {
                Priority = priority
            };
        }
        

        public string Name
        {
            get;
            private set;
        }

        public System.Threading.ThreadPriority Priority
        {
            get;
            private set;
        }

        public JobRunner JobRunner
        {
            get;
            private set;
        }
        public Dictionary<string, object> Properties
        {
            get;
            private set;
        }
        

        public List<JobDetails> GetJobDetails()
        {
            // Each JobContext becomes a new JobDetails with its own copy of the attribute list, so
            // the result does not change as the jobs run.
            return JobRunner.GetJobs().ConvertAll(GetDetails);
        }


        public void Remove(ulong id)
        {
            Remove(new ulong[] { id });
        }
        public void Remove(IList<ulong> ids)
        {
            // A single RemoveAll call removes every job whose Id appears in ids.
            JobRunner.RemoveAll(j => ids.Contains(j.Id));
        }

        internal void Enqueue(JobContext jinfo)
        {
            JobRunner.Enqueue(jinfo);
        }
        internal void EnqueueAndWait(JobContext jinfo)
        {
            JobRunner.EnqueueAndWait(jinfo);
        }

        private static JobDetails GetDetails(JobContext jinfo)
        {
            return new JobDetails()
            {
                Id = jinfo.Id,
                Name = jinfo.Job.Name,
                Attributes = new List<KeyValuePair<string, string>>(jinfo.Job.Attributes),
                Running = jinfo.Running
            };
        }

        // Needed https://msdn.microsoft.com/en-us/library/system.marshalbyrefobject.initializelifetimeservice(v=vs.110).aspx
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting object an infinite lease, so proxies to it do not
            // expire.
            return null;
        }
    }
}
