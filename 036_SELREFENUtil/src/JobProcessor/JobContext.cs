namespace SELREFEN.Util.JobProcessor
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Holds one job's identity, its queue and its string parameters, which ApplyParameters copies
    /// onto matching job properties by name.
    /// </summary>
    public sealed class JobContext
    {
        private const string LocalOcmQueueName = "LocalOCM";
        private const string SplitQueueToken = "/";

        internal IJob Job;
        internal bool Running = false;
        internal AutoResetEvent CompletedSignal;
        internal Exception Failure;

        private JobQueue targetQueue = null;

        public ulong Id { get; internal set; }

        public string WorkRequest { get; internal set; }

        public string Description { get; internal set; }

        /// <summary>
        /// With includeSpecification, a non-blank parameter keyed by the queue's name is appended
        /// after "/", so queue "LocalOCM" with parameter "VA-VA" gives "LocalOCM/VA-VA". With no
        /// queue set the result is empty.
        /// </summary>
        public String JobQueueName(bool includeSpecification = true)
        {
            string jobQueueName = (targetQueue != null) ? targetQueue.Name : string.Empty;
            // Parameters must be assigned before this is called with a queue set, or the lookup
            // throws on null.
            if (includeSpecification && (targetQueue != null) && this.Parameters.ContainsKey(targetQueue.Name))
            {
                string queueSpecification = this.Parameters[targetQueue.Name].Trim();
                if (!string.IsNullOrEmpty(queueSpecification))
                {
                    jobQueueName += "/" + queueSpecification;
                }
            }
            return (jobQueueName);
        }

        public static String CreateLocalOcmQueueName(string market)
        {
            return LocalOcmQueueName + JobContext.SplitQueueToken + market;
        }

        public void SetQueue(JobQueue q)
        {
            this.targetQueue = q;
        }

        public void SetJobSpecification(JobSpecification jspec)
        {
            if (jspec == null) return;

            // A specification without a job carries only the queue, so its queue string is stored
            // under the "LocalOCM" parameter key.
            if (jspec.Job == null) // Sets the queue specification into the job context
            {
                if (!this.Parameters.ContainsKey(LocalOcmQueueName)) this.Parameters.Add(LocalOcmQueueName, string.Empty);
                this.Parameters[LocalOcmQueueName] = jspec.JobQueue;
            }
            else
            {
                // Configuration uses job parameter for market, need to parse from LocalOCM job queue specification (ex. "LocalOCM/VA-VA")
                if (!string.IsNullOrEmpty(jspec.JobQueue.Trim()))
                {
                    // "LocalOCM/VA-VA" splits into "LocalOCM" and "VA-VA". Any other token count
                    // leaves the queue string unchanged.
                    string[] tokens = jspec.JobQueue.Split(new[] { JobContext.SplitQueueToken }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 2)
                    {
                        jspec.JobQueue = tokens[0];
                        // Add throws if the specification's parameters already hold a "LocalOCM"
                        // key.
                        jspec.Parameters.Add(LocalOcmQueueName, tokens[1]);
                    }
                }

                // This replaces the whole dictionary, so a value stored by an earlier call without
                // a job is lost.
                this.Parameters = jspec.Parameters;
            }
        }

        /// <summary>
        /// Gets a value indicating whether Job Queue is "LocalOCM".
        /// </summary>
        /// <value>
        /// True if Job Queue is "LocalOCM".
        /// </value>
        public bool IsLocalOcmJobQueue
        {
            // Compares the bare queue name, so "LocalOCM/VA-VA" still counts as the LocalOCM
            // queue.
            get { return JobQueueName(false) == LocalOcmQueueName; }
        }

        public bool IsParallel { get; set; }

        /// <summary>
        /// Gets a reference to the JobProcessor executing this job (for access to its public interfaces).
        /// </summary>
        public JobProcessor Processor { get; internal set; }

        /// <summary>
        /// Gets a reference to the queue's property dictionary.
        /// </summary>
        public Dictionary<string, object> QueueProperties
        {
            // Throws NullReferenceException until SetQueue has been given a queue.
            get { return this.targetQueue.Properties; }
        }

        public Dictionary<string, string> Parameters { get; set; }
    
        /// <summary>
        /// Keys with no public property of that name on the job are skipped without error.
        /// </summary>
        public void ApplyParameters(IJob job)
        {
            var jtype = job.GetType();
            foreach (var kvp in this.Parameters)
            {
                var pinfo = jtype.GetProperty(kvp.Key);
                if (pinfo != null)
                    PropertyLoader.SetValue(job, pinfo, kvp.Value);
            }
        }
    }
}
