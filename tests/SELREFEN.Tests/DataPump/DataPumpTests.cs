using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SELREFEN.I2.Common;
using SELREFEN.I2.DataPump;
using SELREFEN.I2.DataPump.DataSources;
using SELREFEN.I2.Util;
using SELREFEN.Tests.I2;
using SELREFEN.Util.Task;
using Xunit;

namespace SELREFEN.Tests.DataPump
{
    /// <summary>
    /// The DataPump's source, task and switcher calls, in process over the board stand-in.
    /// </summary>
    [Collection("TsiiBoard")]
    public class DataPumpTests : IDisposable
    {
        /// <summary>
        /// Size of an MPEG transport stream packet.
        /// </summary>
        private const int Packet = 188;
        private readonly string root;
        private readonly string record;

        public DataPumpTests()
        {
            root = InstallTree.Make();
            string config = Path.Combine(root, "Config", "I2AppConfig.xml");
            // The section is inserted by replacing the closing tag; Sink's first write sleeps
            // longer than the 1 second set here.
            File.WriteAllText(config, File.ReadAllText(config).Replace("</Config>", "<DataPump><AbortPumpBlockSecs>1</AbortPumpBlockSecs></DataPump></Config>"));
            Config.LoadConfigFile(config);
            BoardInstance.DisposeInstance();
            record = Path.Combine(root, "tsii");
            // The log that the tests read is looked for in this folder.
            Environment.SetEnvironmentVariable("TSII_RECORD_DIR", record);
        }

        public void Dispose()
        {
            // Clears the variable so it does not carry over into other tests, which run one at a
            // time.
            Environment.SetEnvironmentVariable("TSII_RECORD_DIR", null);
            Directory.Delete(root, true);
        }

        private string TsFile(string name, int pid, int packets)
        {
            var bytes = new byte[packets * Packet];
            // The filler wraps mod 256 and is offset by the PID, so files with different PIDs
            // differ in content.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i + pid);
            for (int i = 0; i < bytes.Length; i += Packet)
            {
                // Each packet starts with the sync byte 0x47 and then the PID's high and low
                // bytes; PID 0x81E1 therefore begins with the same three bytes as FlowControl's
                // first packet.
                bytes[i] = 0x47;
                bytes[i + 1] = (byte)(pid >> 8);
                bytes[i + 2] = (byte)pid;
            }
            string path = Path.Combine(root, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static byte[] FlowControl()
        {
            // Two packets of 0xff filler whose headers differ only in their third byte.
            var bytes = Enumerable.Repeat((byte)0xff, 2 * Packet).ToArray();
            bytes[0] = bytes[Packet] = 0x47;
            bytes[1] = bytes[Packet + 1] = 0x81;
            bytes[2] = 0xE1;
            bytes[Packet + 2] = 0xE2;
            bytes[3] = bytes[Packet + 3] = 0x10;
            return bytes;
        }

        /// <summary>
        /// The DataPump's queues as its Setup makes them, with a task (not started) over the given
        /// source and sink.
        /// </summary>
        private static AbstractTask NewPump(IDataSource source, IDataSink sink)
        {
            Type app = typeof(DataPumpApp);
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            app.GetField("filesToSend", flags).SetValue(null, new Dictionary<ulong, string>());
            app.GetField("filesToAbort", flags).SetValue(null, new Queue<string>());
            app.GetField("enqueueFileSema4", flags).SetValue(null, new Semaphore(0, int.MaxValue));
            app.GetField("dequeueFileSema4", flags).SetValue(null, new Semaphore(0, int.MaxValue));
            // The task type is not public, so it is created by name and its Source and Sink are
            // set by reflection.
            var task = (AbstractTask)Activator.CreateInstance(app.Assembly.GetType("SELREFEN.I2.DataPump.DataPumpTask"));
            task.GetType().GetProperty("Source").SetValue(task, source);
            task.GetType().GetProperty("Sink").SetValue(task, sink);
            app.GetField("dptask", flags).SetValue(null, task);
            return task;
        }

        [Fact]
        public void FileSourceReadsBlocksAndPrependsFlowControlOnlyToUnpreparedStreams()
        {
            var source = new FileDataSource { BlockSize = 4 * Packet };
            NewPump(source, null);
            string plain = TsFile("plain.ts", 0x100, 5);
            string prepared = TsFile("prepared.ts", 0x81E1, 2);
            string text = Path.Combine(root, "text.ts");
            File.WriteAllText(text, "not a stream");
            DataPumpApp.EnqueueFile(plain, 1);
            DataPumpApp.EnqueueFile(Path.Combine(root, "missing.ts"), 2);
            DataPumpApp.EnqueueFile(prepared, 3);
            DataPumpApp.EnqueueFile(text, 4);

            byte[] plainBytes = File.ReadAllBytes(plain);
            // With a block of 4 packets, the first read is 2 flow control packets plus 2 data
            // packets, and the second read holds the other 3.
            Assert.Equal(FlowControl().Concat(plainBytes.Take(2 * Packet)), source.ReadData().Bytes);
            Assert.Equal(plainBytes.Skip(2 * Packet), source.ReadData().Bytes);
            // The missing file gives null and the source moves on to the next queued file.
            Assert.Null(source.ReadData());
            // The prepared stream already starts with the flow control header, and the text file
            // is not a stream, so neither gets flow control in front.
            Assert.Equal(File.ReadAllBytes(prepared), source.ReadData().Bytes);
            Assert.Equal(File.ReadAllBytes(text), source.ReadData().Bytes);
        }

        private class Sink : IDataSink
        {
            /// <summary>
            /// Written is locked because the pump thread adds to it while the test thread reads its
            /// count.
            /// </summary>
            public readonly List<byte[]> Written = new List<byte[]>();
            public readonly ManualResetEvent SlowStarted = new ManualResetEvent(false);

            /// <summary>
            /// The first write blocks longer than AbortPumpBlockSecs.
            /// </summary>
            public void WriteData(ulong id, byte[] bytes)
            {
                int count;
                lock (Written)
                {
                    Written.Add(bytes);
                    count = Written.Count;
                }
                // Lets the test wait until the slow file's first write has begun before it queues
                // more files.
                SlowStarted.Set();
                if (count == 1)
                {
                    Thread.Sleep(1600);
                }
            }

            public void Setup() { }
            public void Teardown() { }
        }

        [Fact]
        public void PumpSendsQueuedFilesDropsDequeuedOnesFlushesABlockedWriteAndStops()
        {
            var sink = new Sink();
            // A block of 8 packets holds flow control plus 6 packets of slow.ts; a.ts and c.ts
            // each fit in one block with their flow control.
            AbstractTask pump = NewPump(new FileDataSource { BlockSize = 8 * Packet }, sink);
            string slow = TsFile("slow.ts", 0x102, 9), a = TsFile("a.ts", 0x100, 2), b = TsFile("b.ts", 0x101, 2), c = TsFile("c.ts", 0x103, 1);
            pump.Start();
            DataPumpApp.EnqueueFile(slow, 99);
            // Queuing the other files only now puts them behind a write that is already blocked.
            Assert.True(sink.SlowStarted.WaitOne(5000));
            DataPumpApp.EnqueueFile(a, 1);
            DataPumpApp.EnqueueFile(b, 2);
            DataPumpApp.DequeueFile(b);
            DataPumpApp.EnqueueFile(Path.Combine(root, "missing.ts"), 3);
            DataPumpApp.EnqueueFile(c, 4);
            // Polls for up to 5 s until three writes have arrived.
            for (int i = 0; i < 100 && sink.Written.Count < 3; i++) Thread.Sleep(50);

            // Stop runs on a background thread so that a hang fails the Join instead of blocking
            // the test run.
            var stop = new Thread(pump.Stop) { IsBackground = true };
            stop.Start();
            Assert.True(stop.Join(5000), "DataPumpTask.Stop hangs");

            // The blocked slow file is flushed after its first block; b was dequeued before it started.
            Assert.Equal(3, sink.Written.Count);
            Assert.Equal(FlowControl().Concat(File.ReadAllBytes(slow).Take(6 * Packet)).Concat(FlowControl()).Concat(File.ReadAllBytes(a)).Concat(FlowControl()).Concat(File.ReadAllBytes(c)),
                sink.Written.SelectMany(bytes => bytes));
            string log = File.ReadAllText(Path.Combine(record, "tsii.log"));
            // Both switches must appear in the log; their order is not checked.
            Assert.Contains("ForceSwitch input=4 vpid=0 apid=0", log);
            Assert.Contains("ForceSwitch input=2 vpid=208 apid=210", log);
        }

        [Fact]
        public void InputSwitchIsScheduledWithFramesCarriedIntoSecondsAndDefaultPids()
        {
            // 20 + 25 frames = 45 frames carry as 1 s and 15 frames at 30 a second, so 05 s + 2 s
            // + 1 s gives 10:00:08.15.
            new DataPumpInterface().SetupInputSwitch(null, "01/02/2026 10:00:05", 20, 2, 25, "42");
            // 30 frames carry into one second past 23:59:59, which wraps to 00:00:00.00; the
            // explicit PIDs replace the 841 and 842 logged for the first call, and the id "x" is
            // logged as 0.
            new DataPumpInterface().SetupInputSwitch(null, "01/02/2026 23:59:59", 0, 0, 30, "x", 500, 501);

            string log = File.ReadAllText(Path.Combine(record, "tsii.log"));
            Assert.Contains("SwitchInput 10:00:05.20 to 10:00:08.15 input=3 vpid=841 apid=842 flags=1 id=42", log);
            Assert.Contains("SwitchInput 23:59:59.00 to 00:00:00.00 input=3 vpid=500 apid=501 flags=1 id=0", log);
        }
    }
}
