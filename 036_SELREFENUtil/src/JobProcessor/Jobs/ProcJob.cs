namespace SELREFEN.Util.JobProcessor.Jobs
{
    /// <summary>
    /// A Job which spawns other jobs.
    /// Used when we need a job to generate other jobs
    /// </summary>
    public sealed class ProcJob : AbstractJob
    {
        /// <summary>
        /// Constructor.
        /// Do not call explicitly! Use JobFactory instead.
        /// </summary>
        public ProcJob()
        {
            // Setting this through the property also records an attribute with a null value.
            this.WorkRequest = null;
        }

        /// <summary>
        /// WorkRequest to be processed by the Work Processor
        /// </summary>
        public string WorkRequest
        {
            get { return this.workRequest; }
            set
            {
                this.workRequest = value;
                // The value is mirrored into the job attributes so that it shows up wherever the
                // attributes are read.
                this.SetAttribute("WorkRequest", this.workRequest);
            }
        }
        private string workRequest;

        /// <summary>
        /// Execute this job
        /// </summary>
        /// <param name="context">job context</param>
        public override void Run(JobContext context)
        {
            base.Run(context);

            // Place the workRequest on the Work Processor
            context.Processor.EnqueueJob(this.workRequest, false , null);
        }
    }
}
