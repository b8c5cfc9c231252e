/*
 * Runs the clearANF() job through a JobProcessor against a local SNMP agent and reads the receiver
 * channel from the agent after each run. Job functions are loaded by reflection from
 * SELREFEN.I2FSharpLib.dll in the install tree, and the job runs on the ProcessingAnf queue. The
 * three runs depend on their order. The first, before the test writes ANFConfig.xml, leaves
 * channel 42. The second, with write access false, throws and leaves 42. The third, with write
 * access true, sets primary channel 12.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IrdAgent;
using SELREFEN.I2.JobFactory;
using SELREFEN.SE.SNMP;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.Snmp
{
    public class ClearAnfTests
    {
        [Fact]
        public void ClearAnfPutsTheReceiverBackOnItsPrimaryChannel()
        {
            string root = InstallTree.Make();
            // Port 0 lets the agent take any port, read back through agent.Port; each entry is
            // "oid, type, value".
            var agent = new SnmpAgent(0, new[]
            {
                "1.3.6.1.4.1.1166.1.621.3.1.2.0, Integer32, 42",
                "1.3.6.1.4.1.1166.1.621.11.6.0, Integer32, 42",
                "1.3.6.1.4.1.1166.1.621.14.2.0, OctetString, DSR-4410",
            });
            var processor = new JobProcessor("test");
            try
            {
                var paths = new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.I2FSharpLib.dll") };
                processor.AddJobFactory(new JobFuncFactoryReflection(paths));
                processor.AddJobQueue(JobQueue.ProcessingAnf.ToString());
                processor.Start();

                // EnqueueJobAndWait returns only after the job has run, so the channel read next
                // sees its result.
                processor.EnqueueJobAndWait("clearANF()");
                Assert.Equal(42, new IrdInterface("127.0.0.1:" + agent.Port).Channel);

                string anf = Path.Combine(root, "Config", "ANFConfig.xml");
                File.WriteAllText(anf, "<ANFConfig><EnableANF>true</EnableANF><IpAddress>127.0.0.1:" + agent.Port +
                    "</IpAddress><PrimaryChannel>12</PrimaryChannel><IRDWriteAccess>false</IRDWriteAccess></ANFConfig>");
                // The job's failure reaches the caller as an exception from EnqueueJobAndWait, and
                // the channel stays at 42.
                Assert.ThrowsAny<Exception>(() => processor.EnqueueJobAndWait("clearANF()"));
                Assert.Equal(42, new IrdInterface("127.0.0.1:" + agent.Port).Channel);

                // Only the write-access flag changes, so the last run differs from the failing one
                // in that setting alone.
                File.WriteAllText(anf, File.ReadAllText(anf).Replace("<IRDWriteAccess>false", "<IRDWriteAccess>true"));
                processor.EnqueueJobAndWait("clearANF()");
                Assert.Equal(12, new IrdInterface("127.0.0.1:" + agent.Port).Channel);
            }
            finally
            {
                // The processor is stopped before the agent closes, so no queued job talks to a
                // closed agent.
                processor.Stop();
                agent.Close();
            }
        }
    }
}
