/*
 * Encodes payloads into message files and pushes them through the receiving side: a multicast
 * packet ingester that reassembles a message, the FEC decoder that rebuilds lost packets, and
 * MsgProcessor's job. Message builds each file through a gzip-then-encrypt encode chain driven by
 * a descriptor document. Framed packs message files into one Split payload, and Process
 * FEC-encodes and queues each message on a Routine queue whose ExecutionerProxy only records
 * requests. Payload, Message and Process are internal because MsgFeederTests reuses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using SELREFEN.I2.MsgEncode;
using SELREFEN.I2.MsgEncode.FEC;
using SELREFEN.I2.MsgEncode.ProcessingSteps;
using SELREFEN.I2.MsgIngester;
using SELREFEN.I2.MsgProcessor;
using SELREFEN.I2.WCF;
using SELREFEN.Tests.I2;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.JobFactories;
using UplinkSender;
using Xunit;

namespace SELREFEN.Tests.Messages
{
    /// <summary>
    /// The message path: packets to MsgIngester, FEC, the decode chain of MsgProcessor's job.
    /// </summary>
    public class MessagePathTests
    {
        /// <summary>
        /// Appends each work request, in call order, without running it. Execute and ExecuteAsync
        /// behave the same, so the test sees the requests whichever one the job calls.
        /// </summary>
        internal class ExecutionerStandIn : IExecutioner
        {
            public readonly List<string> Requests = new List<string>();
            public void ExecuteAsync(string workRequest) { Requests.Add(workRequest); }
            public void Execute(string workRequest) { Requests.Add(workRequest); }
        }

        /// <summary>
        /// Seeding Random with the size makes equal sizes give equal bytes. For example, every
        /// Payload(32) key file holds the same 32 bytes.
        /// </summary>
        internal static byte[] Payload(int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Writes the payload to a GUID-named .xml file in dir and encodes it into an .i2m file
        /// with the same base name, whose path is returned. The descriptors' root element is what
        /// Encode receives.
        /// </summary>
        internal static string Message(string dir, string descriptors, byte[] payload)
        {
            string payloadFile = Path.Combine(dir, Guid.NewGuid() + ".xml");
            string msgFile = Path.ChangeExtension(payloadFile, ".i2m");
            File.WriteAllBytes(payloadFile, payload);
            var doc = new XmlDocument();
            doc.LoadXml(descriptors);
            var encoder = new MsgEncoder();
            encoder.UpdateEncodeChain(new IMsgEncodeStep[] { new GzipEncodeStep(), new MsgEncryptStep() });
            encoder.Encode(doc.DocumentElement, payloadFile, msgFile);
            return msgFile;
        }

        /// <summary>
        /// Each file is preceded by its length as a 4-byte big-endian int. For example, a 300-byte
        /// file gets 00 00 01 2C in front of its bytes.
        /// </summary>
        private static byte[] Framed(params string[] files)
        {
            return files.SelectMany(f => BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)new FileInfo(f).Length)).Concat(File.ReadAllBytes(f))).ToArray();
        }

        [Fact]
        public void IngesterReassemblesOutOfOrderMulticastAndFecRebuildsTheLostPacket()
        {
            string root = InstallTree.Make();
            byte[] payload = Payload(9000);
            string msg = Message(root, "<Descriptors><Gzip/></Descriptors>", payload);
            // The FEC encoder rewrites msg in place with parity packets for groups of 4, so the
            // packets below carry the FEC-encoded file.
            FecEncoder.EncodeFile(Program.PacketSize, 4, msg, root);
            // Splits the file into packets for message id 7, which is why the received file is
            // msg-7.i2m. Index 0 is the header and the last index is the final flag.
            List<byte[]> packets = Program.Packets(7, File.ReadAllBytes(msg));

            int port;
            // Binding to port 0 lets the OS pick a free port. The probe releases it on dispose,
            // before the ingester binds it.
            using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            string received = null;
            var done = new ManualResetEvent(false);
            var ingester = new PacketIngester(Path.Combine(root, "in"), IPAddress.Parse("224.1.1.77"), port, true,
                path => { received = path; done.Set(); }, false, IPAddress.Loopback);
            ingester.Start();
            try
            {
                using (UdpClient udp = Program.Sender())
                {
                    // header first, data packets last to first without packet 2, then the last flag
                    var order = new[] { packets[0] }.Concat(packets.Skip(1).Take(packets.Count - 2).Where((p, i) => i != 1).Reverse()).Concat(new[] { packets.Last() });
                    foreach (byte[] packet in order) udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse("224.1.1.77"), port));
                }
                // The ingester must hand over the message despite the gap within 10 seconds,
                // leaving packet 2 for FEC to rebuild.
                Assert.True(done.WaitOne(10000), "no message came through");
            }
            finally { ingester.Stop(); }

            Assert.Equal(Path.Combine(root, "in", "msg-7.i2m"), received);
            // DecodeFile rebuilds the file in place and returns true. Since these descriptors name
            // only Gzip, a gzip-only decode chain must give back the original payload.
            Assert.True(FecDecoder.DecodeFile(Program.PacketSize, received, root));
            var decoder = new MsgDecoder();
            decoder.UpdateDecodeChain(new IMsgDecodeStep[] { new GzipMsgEncoderDecoder() });
            Assert.Equal(payload, File.ReadAllBytes(decoder.Decode(received)));
        }

        [Fact]
        public void FecRebuildsOneLostPacketPerGroupButNotTwo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fec-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            byte[] data = Payload(10000); // 8 data packets: groups of 3, 3 and 2, each with its parity packet
            string file = Path.Combine(dir, "msg");
            File.WriteAllBytes(file, data);
            // Group size 3 here: 8 data packets plus one parity packet per group make the 11
            // packets asserted next.
            FecEncoder.EncodeFile(Program.PacketSize, 3, file, dir);
            byte[] encoded = File.ReadAllBytes(file);
            Assert.Equal(11 * Program.PacketSize, encoded.Length);

            // one lost in the first group, the parity packet of the second, and the file cut short
            // in the last (its parity packet missing)
            byte[] lossy = encoded.Take(10 * Program.PacketSize).ToArray();
            // With groups laid out as 0-2 and parity 3, 4-6 and parity 7, 8-9 and parity 10, this
            // zeroes data packet 1, the next line zeroes parity packet 7, and the truncation
            // dropped packet 10. That is at most one loss per group, so every group can be
            // rebuilt.
            Array.Clear(lossy, 1 * Program.PacketSize, Program.PacketSize);
            Array.Clear(lossy, 7 * Program.PacketSize, Program.PacketSize);
            File.WriteAllBytes(file, lossy);
            Assert.True(FecDecoder.DecodeFile(Program.PacketSize, file, dir));
            Assert.Equal(data, File.ReadAllBytes(file));

            // This uses the untouched encoded array, since lossy was a separate copy. Zeroing
            // packet 4 and flipping a byte in packet 6 spoils two packets of the same group, which
            // one parity packet cannot repair, so DecodeFile must return false.
            Array.Clear(encoded, 4 * Program.PacketSize, Program.PacketSize);
            encoded[6 * Program.PacketSize + 100] ^= 0xFF;
            File.WriteAllBytes(file, encoded);
            Assert.False(FecDecoder.DecodeFile(Program.PacketSize, file, dir));
        }

        /// <summary>
        /// FEC-encodes each message and runs MsgProcessor's job on it, as the service queues it.
        /// </summary>
        internal static ExecutionerStandIn Process(string root, params string[] msgs)
        {
            var executioner = new ExecutionerStandIn();
            var processor = new JobProcessor();
            processor.AddJobQueue("Routine");
            var factories = new JobTypeFactoryDictionary();
            // The work request name processMsg maps to MsgProcessorJob on the Routine queue, with
            // a new MsgContext.
            factories.Add("processMsg", "Routine", typeof(MsgProcessorJob), new MsgContext());
            processor.AddJobFactory(factories);
            processor.Start();
            ((JobQueue)processor.GetQueue("Routine")).Properties["ExecutionerProxy"] = executioner;
            try
            {
                foreach (string msg in msgs)
                {
                    // Each message is FEC-encoded in place with packet size 1405 and group 4
                    // before its job runs.
                    FecEncoder.EncodeFile(1405, 4, msg, root);
                    // Waiting for each job keeps messages in argument order, and the recorded
                    // requests follow that order.
                    processor.EnqueueJobAndWait("processMsg(MsgFile=" + msg + ")");
                }
            }
            finally { processor.Stop(); }
            return executioner;
        }

        [Fact]
        public void ProcessorJobSendsTheWorkOfMessagesForThisHeadendAndItsStarFlagsOnly()
        {
            string root = InstallTree.Make();
            string keyFile = Path.Combine(root, "msg.key");
            File.WriteAllBytes(keyFile, Payload(32));
            byte[] payload = Payload(5000);
            string exec = "<Exec workRequest=\"storeData(File={0})\"/>";
            // This message names headend 000001 among its ids and carries transfer id T-42. The
            // transfer log checked at the end is named after 000001.
            string mine = Message(root, "<Descriptors><CheckHeadendId><HeadendId>000009</HeadendId><HeadendId>000001</HeadendId></CheckHeadendId>"
                + "<CheckStarFlags><Flag>universe_other</Flag><Flag>universe_domestic</Flag></CheckStarFlags><TransferId><Id>T-42</Id></TransferId>"
                + "<Decrypt keyFile=\"" + keyFile + "\"/><Gzip/>" + exec + "</Descriptors>", payload);
            string otherHeadend = Message(root, "<Descriptors><CheckHeadendId><HeadendId>000002</HeadendId></CheckHeadendId>" + exec + "</Descriptors>", payload);
            // Mine passes with both star flags, while this one fails with only universe_other.
            // That means this headend matches universe_domestic.
            string otherStar = Message(root, "<Descriptors><CheckStarFlags><Flag>universe_other</Flag></CheckStarFlags>" + exec + "</Descriptors>", payload);
            // The outer message's payload is two framed inner messages, each with its own Exec,
            // expected as requests a and then b.
            string split = Message(root, "<Descriptors><Split/></Descriptors>",
                Framed(Message(root, "<Descriptors><Exec workRequest=\"a(File={0})\"/></Descriptors>", payload),
                       Message(root, "<Descriptors><Exec workRequest=\"b(File={0})\"/></Descriptors>", payload)));

            Directory.CreateDirectory(Path.Combine(root, "Logs")); // as the service's log file makes it
            ExecutionerStandIn executioner = Process(root, mine, otherHeadend, otherStar, split);

            Assert.Equal(3, executioner.Requests.Count);
            Assert.StartsWith("storeData(File=", executioner.Requests[0]);
            // Substring(15) skips the 15 characters of "storeData(File=" and TrimEnd removes the
            // closing parenthesis. What remains is the path of the decrypted, unzipped payload.
            Assert.Equal(payload, File.ReadAllBytes(executioner.Requests[0].Substring(15).TrimEnd(')')));
            Assert.StartsWith("a(File=", executioner.Requests[1]);
            Assert.StartsWith("b(File=", executioner.Requests[2]);
            string transferLog = Path.Combine(root, "Logs", "000001_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".xml");
            Assert.Equal("<Id>T-42</Id>\n", File.ReadAllText(transferLog));
        }
    }
}
