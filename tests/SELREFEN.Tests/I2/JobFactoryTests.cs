/*
 * Declares one job as a Job subclass with a bound property and one as a static method with
 * attributed parameters, lets the reflection factories find both in this test assembly, and runs
 * them by name through a JobProcessor with call-like strings such as "testFuncJob(FileName=b.xml,
 * Count=5)". Each run records itself in the shared Seen list, which the test then searches. A
 * second test checks that the job document filters by name pattern and caller level, and
 * I2AppTests starts an app on a copied install tree and pings it over net.tcp.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Jobs;
using SELREFEN.I2.Util;
using SELREFEN.ProcessMonitor;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.I2
{
    public class JobFactoryTests
    {
        /// <summary>
        /// Static, so it is shared by every test in the process and written from the processor's
        /// threads; each access takes the lock, and the assertions look for entries with Contains
        /// rather than comparing the whole list.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();

        /// <summary>
        /// Admin level: the Status-level document in the second test leaves this job out.
        /// </summary>
        [JobFactory("testClassJob", JobQueue.Data), JobFactorySecurity(JobSecurityLevel.Admin)]
        public class ClassJob : Job
        {
            [JobFactoryParameter("What to record.")]
            public string Text { get; set; }

            public override void Run(JobContext context)
            {
                base.Run(context);
                lock (Seen) Seen.Add("class:" + Text);
                SetResult(true);
            }
        }

        /// <summary>
        /// Public level, so it is the one job a Status caller sees; count falls back to 2 when the
        /// job string omits it, which gives "func:a.xmlx2".
        /// </summary>
        [JobFactory("testFuncJob", JobQueue.Low), JobFactorySecurity(JobSecurityLevel.Public)]
        public static string FuncJob(JobContext context,
            [JobFuncParameter("File to read.", "")] string fileName,
            [JobFuncParameter("How often.", 2)] int count)
        {
            lock (Seen) Seen.Add("func:" + fileName + "x" + count);
            return fileName + count;
        }

        private static JobProcessor Processor()
        {
            var paths = new List<string> { typeof(JobFactoryTests).Assembly.Location };
            var processor = new JobProcessor("test");
            processor.AddJobFactory(new JobTypeFactoryReflection(paths));
            processor.AddJobFactory(new JobFuncFactoryReflection(paths));
            // The queue names are the enum names, matching the queues that the two jobs'
            // attributes name.
            processor.AddJobQueue(JobQueue.Data.ToString());
            processor.AddJobQueue(JobQueue.Low.ToString());
            processor.Start();
            return processor;
        }

        [Fact]
        public void JobsAreFoundByNameAndTheirParametersBound()
        {
            var processor = Processor();
            try
            {
                processor.EnqueueJobAndWait("testClassJob(Text=hello)");
                // Lower-case "filename" still binds to fileName, so parameter names are matched
                // without regard to case.
                processor.EnqueueJobAndWait("testFuncJob(filename=a.xml)");
                processor.EnqueueJobAndWait("testFuncJob(FileName=b.xml, Count=5)");
                // An unknown job name fails at enqueue with InvalidOperationException and runs
                // nothing, as the c.xml check below confirms.
                Assert.Throws<System.InvalidOperationException>(() => processor.EnqueueJobAndWait("noSuchJob(FileName=c.xml)"));
                lock (Seen)
                {
                    Assert.Contains("class:hello", Seen);
                    Assert.Contains("func:a.xmlx2", Seen);
                    Assert.Contains("func:b.xmlx5", Seen);
                    Assert.DoesNotContain(Seen, s => s.Contains("c.xml"));
                }
            }
            finally { processor.Stop(); }
        }

        [Fact]
        public void JobListShowsWhatTheCallersLevelMaySee()
        {
            var paths = new List<string> { typeof(JobFactoryTests).Assembly.Location };
            // Level None sees both test jobs; Status sees only the Public one.
            XmlDocument all = JobFactoryReflection.Document(paths, "^test", JobSecurityLevel.None);
            XmlDocument statusPage = JobFactoryReflection.Document(paths, "^test", JobSecurityLevel.Status);
            Assert.Equal(2, all.SelectNodes("//job").Count);
            Assert.Equal("testFuncJob", ((XmlElement)statusPage.SelectSingleNode("//job/workRequest")).GetAttribute("name"));
            Assert.Single(statusPage.SelectNodes("//job").Cast<XmlNode>());
            // The method parameter fileName is expected in the document as FileName.
            Assert.NotNull(all.SelectSingleNode("//job/param[@name='FileName']"));
        }
    }

    public class I2AppTests
    {
        private class TestApp : I2App
        {
            public void Start(string config, string port)
            {
                LogFileName = "TestApp";
                // Both are set before Setup, which gets the config file through the "/c" option;
                // the log is then expected at Logs/TestApp.log under the tree's root.
                RemotingPort = port;
                Setup(new[] { "/c", config });
            }

            public void End()
            {
                Stop();
                Shutdown();
            }
        }

        [Fact]
        public void AppLoadsItsConfigAndAnswersPing()
        {
            string root = InstallTree.Make();
            var app = new TestApp();
            app.Start(System.IO.Path.Combine(root, "Config", "I2AppConfig.xml"), "13099");
            try
            {
                // InstallTree.Make rewrote RootPath to the temp folder, so a match shows the app
                // loaded that copy.
                Assert.Equal(root, SELREFEN.I2.Util.Config.RootPath);
                // The port given as RemotingPort above is expected to serve II2Process.
                var ping = ChannelFactory<II2Process>.CreateChannel(new NetTcpBinding(), new EndpointAddress("net.tcp://localhost:13099/II2Process/"));
                Assert.True(ping.Ping());
                ((ICommunicationObject)ping).Close();
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(root, "Logs", "TestApp.log")));
            }
            finally { app.End(); }
        }
    }
}
