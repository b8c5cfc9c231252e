/*
 * Tests a JobProcessor with one queue, Q, and EchoJob, whose Text and Delay come from a work
 * request such as echo(Text=hello). The tests cover running a job and waiting for it, reporting a
 * failure, rejecting unknown job names and queues, and listing and removing queued jobs. The final
 * test checks how WorkRequestFactory parses request strings and prints them back. EchoJob records
 * every run in one static list shared by all tests, so assertions look for unique texts under a
 * lock rather than counting entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.JobFactories;
using SELREFEN.Util.JobProcessor.Jobs;
using Xunit;

namespace SELREFEN.Tests.Util
{
    public class JobProcessorTests
    {
        /// <summary>
        /// Sleeps for Delay ms, throws when Text is "fail", and otherwise appends Text to Runs;
        /// Runs is never cleared, so each test uses its own texts.
        /// </summary>
        public class EchoJob : PropertyParamsJob
        {
            public static readonly List<string> Runs = new List<string>();
            public string Text { get; set; }
            public int Delay { get; set; }
            public override void Run(JobContext context)
            {
                base.Run(context);
                Thread.Sleep(Delay);
                if (Text == "fail") throw new InvalidOperationException("asked to fail");
                lock (Runs) Runs.Add(Text);
            }
        }

        /// <summary>
        /// "missingQueue" is bound to a queue that is never added, to test that error. The
        /// processor is started before it is returned, and each test stops it in finally.
        /// </summary>
        private static JobProcessor MakeProcessor()
        {
            var processor = new JobProcessor("test");
            processor.AddJobQueue("Q");
            var factories = new JobTypeFactoryDictionary();
            factories.Add("echo", "Q", typeof(EchoJob));
            factories.Add("missingQueue", "NoSuchQueue", typeof(EchoJob));
            processor.AddJobFactory(factories);
            processor.Start();
            return processor;
        }

        [Fact]
        public void WorkRequestRunsItsJobAndWaits()
        {
            var processor = MakeProcessor();
            try
            {
                // EnqueueJobAndWait returns only after the job has run, so the check right after
                // it can see the text.
                processor.EnqueueJobAndWait("echo(Text=hello)");
                lock (EchoJob.Runs) Assert.Contains("hello", EchoJob.Runs);
            }
            finally { processor.Stop(); }
        }

        [Fact]
        public void FailingJobIsReportedToTheWaiterAndTheQueueGoesOn()
        {
            var processor = MakeProcessor();
            try
            {
                // The job's exception reaches the waiter with its type and message, and the queue
                // still runs the job after it.
                var e = Assert.Throws<InvalidOperationException>(() => processor.EnqueueJobAndWait("echo(Text=fail)"));
                Assert.Equal("asked to fail", e.Message);
                processor.EnqueueJobAndWait("echo(Text=after-fail)");
                lock (EchoJob.Runs) Assert.Contains("after-fail", EchoJob.Runs);
            }
            finally { processor.Stop(); }
        }

        [Fact]
        public void UnknownJobOrQueueMakesNoJob()
        {
            var processor = MakeProcessor();
            try
            {
                // An unknown job name and a job whose queue does not exist both throw on
                // EnqueueJobAndWait; EnqueueJob with an unknown name returns without throwing.
                Assert.Throws<InvalidOperationException>(() => processor.EnqueueJobAndWait("noSuchJob(A=1)"));
                Assert.Throws<InvalidOperationException>(() => processor.EnqueueJobAndWait("missingQueue(Text=never)"));
                processor.EnqueueJob("noSuchJob(A=1)");
                lock (EchoJob.Runs) Assert.DoesNotContain("never", EchoJob.Runs);
            }
            finally { processor.Stop(); }
        }

        [Fact]
        public void QueuedJobsAreListedInOrderAndCanBeRemoved()
        {
            var processor = MakeProcessor();
            try
            {
                // One string holds three requests, queued on Q in order; the first sleeps 500 ms,
                // so 100 ms later it is still running and the other two are waiting.
                processor.EnqueueJob("echo(Text=slow, Delay=500) echo(Text=second) echo(Text=third)");
                Thread.Sleep(100);
                var queue = processor.GetQueue("Q");
                var details = queue.GetJobDetails();
                Assert.Equal(3, details.Count);
                // The running job is listed first, and each entry keeps its request text under the
                // WorkRequest attribute.
                Assert.True(details[0].Running);
                Assert.Contains(details[1].Attributes, a => a.Key == "WorkRequest" && a.Value == "echo(Text=second)");
                // Removing by Id drops "second" before it runs.
                queue.Remove(details[1].Id);
                processor.EnqueueJobAndWait("echo(Text=last)");
                lock (EchoJob.Runs)
                {
                    Assert.DoesNotContain("second", EchoJob.Runs);
                    // "last" is queued behind "third" and both run in queue order, so waiting for
                    // "last" shows "third" ran before it.
                    Assert.True(EchoJob.Runs.IndexOf("third") < EchoJob.Runs.IndexOf("last"));
                }
            }
            finally { processor.Stop(); }
        }

        [Fact]
        public void WorkRequestTextRoundTrips()
        {
            // Both ";" and spaces separate requests, a request without parentheses is allowed, and
            // a value with backslashes and a colon is kept as written.
            var reqs = WorkRequestFactory.MakeListFromReqString(
                "storeData(filename=c:\\path\\m.xml, datatype=ConditionMessages); headlineJob() clearANF", false, null);
            Assert.Equal(new[] { "storeData", "headlineJob", "clearANF" }, reqs.Select(r => r.JobName));
            Assert.Equal("c:\\path\\m.xml", reqs[0].Parameters["filename"]);
            // Printing drops the space after the comma, and parsing the printed text again gives
            // the same parameters.
            Assert.Equal("storeData(filename=c:\\path\\m.xml,datatype=ConditionMessages)", reqs[0].ToString());
            Assert.Equal("headlineJob()", reqs[1].ToString());
            var again = WorkRequestFactory.MakeListFromReqString(reqs[0].ToString(), false, null).Single();
            Assert.Equal(reqs[0].Parameters, again.Parameters);

            // The keys and values are paired in order, and the last argument sets IsParallel.
            var made = WorkRequestFactory.Make("loadPres", new[] { "Flavor" }, new[] { "K" }, true);
            Assert.Equal("loadPres(Flavor=K)", made.ToString());
            Assert.True(made.IsParallel);

            // A parameter without "=" or a missing ")" throws FormatException.
            Assert.Throws<FormatException>(() => WorkRequestFactory.MakeListFromReqString("job(A)", false, null));
            Assert.Throws<FormatException>(() => WorkRequestFactory.MakeListFromReqString("job(A=1", false, null));
        }
    }
}
