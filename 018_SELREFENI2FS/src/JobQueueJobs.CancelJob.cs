namespace SELREFEN.I2.FS
{
    using System;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Microsoft.FSharp.Collections;
    using SELREFEN.I2.JobFactory;
    using SELREFEN.Util.JobProcessor;
    using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

    public static partial class JobQueueJobs
    {
        /// <summary>
        /// The queue of that name as a one-element list (an unknown name throws).
        /// </summary>
        public static FSharpList<IJobQueue> getQueueByName(JobContext c, string queueName)
        {
            return FSharpList<IJobQueue>.Cons(c.Processor.GetQueue(queueName), FSharpList<IJobQueue>.Empty);
        }

        /// <summary>
        /// Removes the job when it has the id; true when it was removed.
        /// </summary>
        public static bool removeJobById(JobDetails jd, IJobQueue queue, ulong id)
        {
            if (jd.Id != id) return false;
            queue.Remove(jd.Id);
            return true;
        }

        /// <summary>
        /// Removes the job when its work request matches the pattern; true when it was removed.
        /// </summary>
        public static bool removeJobByWorkRequest(JobDetails jd, IJobQueue queue, Regex regEx)
        {
            string workRequest = findWorkRequest(jd);
            if (regEx == null || workRequest == null || !regEx.IsMatch(workRequest)) return false;
            queue.Remove(jd.Id);
            return true;
        }

        /// <summary>
        /// Takes the job with that id out of whichever queue holds it; the result tells how many
        /// jobs were cancelled (a job that is already running is not stopped).
        /// </summary>
        [JobFactory("cancelJob", JobQueue.Metadata), JobFactorySummary("Cancel Job", "Removes a queued job by its id.", JobCategory.JobManagement), JobFactorySecurity(JobSecurityLevel.Status)]
        public static XmlDocument cancelJob(JobContext context, [JobFuncParameter("Id of the job to cancel.", "")] string jobToCancelId)
        {
            ulong id = Convert.ToUInt64(jobToCancelId);
            if (id == 0UL)
            {
                throw new ArgumentException("JobToCancelId required");
            }
            int removed = removeJobsFromQueue<IJobQueue>(getQueues(context, string.Empty), id, null);
            return createOutputDoc<int>(removed);
        }

        internal partial class SumRemovedFromQueue<a>
        {
            public override int Invoke(int count, a queue)
            {
                return count + removeJob(queue, id, regEx);
            }
        }
    }
}
