/*
 * Implements queue-management jobs: listing queues, removing or clearing queued jobs, and
 * reporting queue contents as XML. Removal folds each queue's job snapshot with a counting
 * closure, so removeJob gives one queue's removal count and removeJobsFromQueue sums it over a
 * list of queues. createOutputDoc then wraps that count in a CancelJob document. getQueueStatusJob
 * walks every queue the processor holds and, through appendQueueDesc and appendJobDesc, writes one
 * Queue element per queue with one Job child per job. The small nested classes are function
 * objects that carry the document, element, queue, id or pattern into those list iterations and
 * folds.
 */
namespace SELREFEN.I2.FS
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Linq;
    using SELREFEN.I2.JobFactory;
    using SELREFEN.Util.JobProcessor;
    using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class JobQueueJobs
    {
        /// <summary>
        /// Selects queues for the other operations: an empty name means every queue the processor
        /// holds, turned into an F# list. Any other name, including null (string.Equals(null, "")
        /// is false), goes to getQueueByName.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpList<IJobQueue> getQueues(JobContext c, string queueName)
        {
            if (string.Equals(queueName, string.Empty))
            {
                List<IJobQueue> queues = c.Processor.GetQueues();
                return SeqModule.ToList<IJobQueue>(queues);
            }
            return getQueueByName(c, queueName);
        }

        /// <summary>
        /// Returns the value of the first attribute whose key is exactly "WorkRequest". With no
        /// such attribute, List.Find returns a default pair, so the result is null and the debug
        /// log shows an empty value.
        /// </summary>
        public static string findWorkRequest(JobDetails jd)
        {
            KeyValuePair<string, string> kvp = jd.Attributes.Find(new Predicate<KeyValuePair<string, string>>(new JobQueueJobs.IsWorkRequestKey().Invoke));
            JobCommon.logDebugFormat<FSharpFunc<string, Unit>>(new PrintfFormat<FSharpFunc<string, Unit>, Unit, string, Unit, string>("Returning value from findWorkRequest: %s ")).Invoke(kvp.Value);
            return kvp.Value;
        }

        /// <summary>
        /// Removes matching jobs from one queue and returns how many were removed. A nonzero id
        /// selects removal by id and ignores regEx; an id of zero selects matching on the work
        /// request with regEx.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static int removeJob(IJobQueue queue, ulong id, Regex regEx)
        {
            FSharpList<JobDetails> list;
            List<JobDetails> list2 = queue.GetJobDetails();
            // The fold runs over this separate immutable F# list, so jobs removed from the queue
            // during the fold do not change the sequence being walked.
            list = SeqModule.ToList<JobDetails>(list2);
            FSharpFunc<int, FSharpFunc<JobDetails, int>> folder;
            int state;
            FSharpFunc<FSharpList<JobDetails>, int> func;
            // Both branches start the count at zero and add one per job whose removal call returns
            // true. For example, five jobs of which two match give 2.
            if (id > 0UL)
            {
                folder = new JobQueueJobs.CountRemovedById(queue, id);
                state = 0;
                func = new JobQueueJobs.FoldRemovedById(folder, state);
            }
            else
            {
                folder = new JobQueueJobs.CountRemovedByWorkRequest(queue, regEx);
                state = 0;
                func = new JobQueueJobs.FoldRemovedByWorkRequest(folder, state);
            }
            return func.Invoke(list);
        }

        /// <summary>
        /// Folds across the queues starting from zero, giving SumRemovedFromQueue the running total
        /// and each queue in turn, with the same id and pattern for every queue. An empty list
        /// yields 0.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static int removeJobsFromQueue<a>(FSharpList<a> queues, ulong id, Regex regEx) where a: IJobQueue
        {
            return ListModule.Fold<a, int>(new JobQueueJobs.SumRemovedFromQueue<a>(id, regEx), 0, queues);
        }

        /// <summary>
        /// Produces a one-element document, such as &lt;CancelJob jobsCanceled="3"/&gt; for removed
        /// = 3, using the value's ToString text.
        /// </summary>
        public static XmlDocument createOutputDoc<a>(a removed)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode cancelJob = doc.AppendChild(doc.CreateElement("CancelJob"));
            XmlProcessor.appendAttribute(cancelJob, "jobsCanceled", removed.ToString());
            return doc;
        }

        /// <summary>
        /// Adds a Job child under e with the job's id, its running flag as True or False, and its
        /// work request. The element is created from doc because XmlNode.AppendChild rejects nodes
        /// owned by another document.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static void appendJobDesc(XmlDocument doc, XmlElement e, JobDetails j)
        {
            XmlElement job = doc.CreateElement("Job");
            e.AppendChild(job);
            job.SetAttribute("id", j.Id.ToString());
            job.SetAttribute("running", j.Running.ToString());
            job.SetAttribute("workRequest", findWorkRequest(j));
        }

        /// <summary>
        /// Adds a Queue element under e, then one Job child per job in the queue, in the order
        /// GetJobDetails returns them.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static void appendQueueDesc(XmlDocument doc, XmlElement e, IJobQueue q)
        {
            XmlElement qelem = doc.CreateElement("Queue");
            e.AppendChild(qelem);
            qelem.SetAttribute("name", q.Name);
            // Enum.GetName gives the ThreadPriority member name, for example "Normal", and null
            // for a value that is not a defined member.
            qelem.SetAttribute("priority", Enum.GetName(typeof(ThreadPriority), q.Priority));
            var appendJob = new JobQueueJobs.AppendJobDescAction(doc, qelem);
            List<JobDetails> list = q.GetJobDetails();
            ListModule.Iterate<JobDetails>(appendJob, SeqModule.ToList<JobDetails>(list));
        }

        /// <summary>
        /// Removes every job currently listed in the named queue, one Remove call per job id. An
        /// empty name throws before any queue is looked up, but a null name passes this check.
        /// </summary>
        [SELREFEN.I2.JobFactory.JobFactory("clearQueueJob", JobQueue.Metadata), SELREFEN.I2.JobFactory.JobFactorySummary("Clear Queue", "Clears a queue.", JobCategory.System)]
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static void clearQueueJob(JobContext context, [JobFuncParameter("Name of the Queue.", "")] string queueName)
        {
            if (string.Equals(queueName, string.Empty))
            {
                throw new Exception("QueueName required");
            }
            IJobQueue q = context.Processor.GetQueue(queueName);
            List<JobDetails> list = q.GetJobDetails();
            SeqModule.Iterate<JobDetails>(new JobQueueJobs.RemoveJobAction(q), list);
        }

        /// <summary>
        /// Builds &lt;Queues&gt; with one &lt;Queue&gt; per processor queue, each holding its
        /// &lt;Job&gt; elements. With no queues the result is an empty Queues root.
        /// </summary>
        [SELREFEN.I2.JobFactory.JobFactory("getQueueStatus", JobQueue.Metadata), JobFactorySummary("Queue Status", "Report the status of the job queues in the Executioner process.", JobCategory.System), SELREFEN.I2.JobFactory.JobFactorySecurity(JobSecurityLevel.System)]
        public static XmlDocument getQueueStatusJob(JobContext context)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement rootElement = doc.CreateElement("Queues");
            doc.AppendChild(rootElement);
            var appendQueue = new JobQueueJobs.AppendQueueDescAction(doc, rootElement);
            List<IJobQueue> list = context.Processor.GetQueues();
            ListModule.Iterate<IJobQueue>(appendQueue, SeqModule.ToList<IJobQueue>(list));
            return doc;
        }

        /// <summary>
        /// Predicate used by findWorkRequest; the key comparison is ordinal and case-sensitive, so
        /// "workrequest" does not match.
        /// </summary>
        [global::System.Serializable, StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto), CompilationMapping(SourceConstructFlags.Closure), SpecialName]
        internal sealed class IsWorkRequestKey
        {
            public IsWorkRequestKey()
            {
            }
            internal bool Invoke(KeyValuePair<string, string> obj)
            {
                return string.Equals(obj.Key, "WorkRequest");
            }
        }

        /// <summary>
        /// Two-argument folder step that attempts removal by id for one job and returns the count
        /// plus one only when removeJobById reports true. Deriving from the optimized closure type
        /// lets ListModule.Fold call Invoke with both arguments at once.
        /// </summary>
        internal class CountRemovedById : OptimizedClosures.FSharpFunc<int, JobDetails, int>
        {
            public IJobQueue queue;
            public ulong id;
            internal CountRemovedById(IJobQueue queue, ulong id)
            {
                this.queue = queue;
                this.id = id;
            }

            public override int Invoke(int count, JobDetails jd)
            {
                if (JobQueueJobs.removeJobById(jd, queue, id))
                {
                    return count + 1;
                }
                return count;
            }
        }

        /// <summary>
        /// Holds the id folder and its starting count so removeJob can apply the fold to the job
        /// list later.
        /// </summary>
        [global::System.Serializable]
        internal class FoldRemovedById : FSharpFunc<FSharpList<JobDetails>, int>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<int, FSharpFunc<JobDetails, int>> folder;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            internal FoldRemovedById(FSharpFunc<int, FSharpFunc<JobDetails, int>> folder, int state)
            {
                this.folder = folder;
                this.state = state;
            }

            public override int Invoke(FSharpList<JobDetails> list)
            {
                return ListModule.Fold<JobDetails, int>(folder, state, list);
            }
        }

        /// <summary>
        /// Same counting step as CountRemovedById, but each job is tested through
        /// removeJobByWorkRequest with the stored pattern.
        /// </summary>
        internal class CountRemovedByWorkRequest : OptimizedClosures.FSharpFunc<int, JobDetails, int>
        {
            public IJobQueue queue;
            public Regex regEx;
            internal CountRemovedByWorkRequest(IJobQueue queue, Regex regEx)
            {
                this.queue = queue;
                this.regEx = regEx;
            }

            public override int Invoke(int count, JobDetails jd)
            {
                if (JobQueueJobs.removeJobByWorkRequest(jd, queue, regEx))
                {
                    return count + 1;
                }
                return count;
            }
        }

        /// <summary>
        /// Holds the work-request folder and starting count for removeJob, exactly as
        /// FoldRemovedById does for the id path.
        /// </summary>
        [global::System.Serializable]
        internal class FoldRemovedByWorkRequest : FSharpFunc<FSharpList<JobDetails>, int>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<int, FSharpFunc<JobDetails, int>> folder;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int state;
            internal FoldRemovedByWorkRequest(FSharpFunc<int, FSharpFunc<JobDetails, int>> folder, int state)
            {
                this.folder = folder;
                this.state = state;
            }

            public override int Invoke(FSharpList<JobDetails> list)
            {
                return ListModule.Fold<JobDetails, int>(folder, state, list);
            }
        }

        [global::System.Serializable]
        internal partial class SumRemovedFromQueue<a> : OptimizedClosures.FSharpFunc<int, a, int> where a: IJobQueue
        {
            /// <summary>
            /// Carried unchanged into the per-queue step of removeJobsFromQueue, so every queue is
            /// matched against the same id and pattern.
            /// </summary>
            public ulong id;
            public Regex regEx;
            internal SumRemovedFromQueue(ulong id, Regex regEx)
            {
                this.id = id;
                this.regEx = regEx;
            }
        }

        /// <summary>
        /// Iteration body for appendQueueDesc; every job it receives is appended under the single
        /// qelem it was built with.
        /// </summary>
        internal class AppendJobDescAction : FSharpFunc<JobDetails, Unit>
        {
            public XmlDocument doc;
            public XmlElement qelem;
            internal AppendJobDescAction(XmlDocument doc, XmlElement qelem)
            {
                this.doc = doc;
                this.qelem = qelem;
            }

            public override Unit Invoke(JobDetails j)
            {
                JobQueueJobs.appendJobDesc(doc, qelem, j);
                // F# represents unit as null, so returning null completes the iteration step.
                return null;
            }
        }

        /// <summary>
        /// Iteration body for clearQueueJob that removes each listed job from q by its Id.
        /// </summary>
        internal class RemoveJobAction : FSharpFunc<JobDetails, Unit>
        {
            public IJobQueue q;
            internal RemoveJobAction(IJobQueue q)
            {
                this.q = q;
            }

            public override Unit Invoke(JobDetails d)
            {
                q.Remove(d.Id);
                return null;
            }
        }

        /// <summary>
        /// Iteration body for getQueueStatusJob; every queue is described under the same root
        /// element e.
        /// </summary>
        internal class AppendQueueDescAction : FSharpFunc<IJobQueue, Unit>
        {
            public XmlDocument doc;
            public XmlElement e;
            internal AppendQueueDescAction(XmlDocument doc, XmlElement e)
            {
                this.doc = doc;
                this.e = e;
            }

            public override Unit Invoke(IJobQueue q)
            {
                JobQueueJobs.appendQueueDesc(doc, e, q);
                return null;
            }
        }
    }
}
