/*
 * Runs as the "headlineJob" job: the first Init saves its context for the shared timer to
 * re-enqueue with, and each Run rebuilds the stored headlines, then sets the timer for the
 * earliest expiry.
 */
using System;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Jobs;
using SELREFEN.I2.JobFactory;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

namespace SELREFEN.I2.FS
{
    public static partial class HeadlineJob
    {
        /// <summary>
        /// A job that prepares bulletin headlines, sorts them by priority and stores the new headlines.
        /// </summary>
        [Serializable]
        [JobFactory("headlineJob", JobQueue.Data)]
        [JobFactorySummary("Headline Job", "Get, sort and store bulletin headlines.")]
        [JobFactorySecurity(JobSecurityLevel.None)]
        public partial class HeadlineProcessingJob : Job
        {
            public HeadlineProcessingJob()
            {
            }

            public override void Init(JobContext context)
            {
                base.Init(context);
                // Only the first context is kept, so timer-driven enqueues always go to that first
                // processor.
                if (HeadlineJob.ctxt.contents == null)
                {
                    HeadlineJob.ctxt.contents = FSharpOption<JobContext>.Some(context);
                }
            }

            public override void Run(JobContext context)
            {
                base.Run(context);
                // With no remaining headline the result is None, which stops the timer.
                RescheduleHeadlineJob(HeadlineJob.processHeadlines());
            }
        }
    }
}
