// Stand-in for the satellite uplink that feeds MsgIngester: makes a message from a descriptor
// document and a payload file (MsgEncoder: the Gzip and Decrypt descriptors are
// encoded, a relative keyFile is under the working folder), FEC-encodes it in groups of 8 packets
// and sends it as DgPacket datagrams to a multicast group through the loopback interface.
// Packets named after the payload file (1 = the first data packet) are left out, as if lost.
//   mono UplinkSender.exe <group> <port> <descriptors.xml> <payload file> [lost packet ...]
namespace UplinkSender
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;
    using SELREFEN.I2.MsgEncode;
    using SELREFEN.I2.MsgEncode.FEC;
    using SELREFEN.I2.MsgEncode.ProcessingSteps;
    using SELREFEN.Msg;

    public static class Program
    {
        public const int PacketSize = 1405;
        private const int FecGroupSize = 8;

        public static void Main(string[] args)
        {
            XmlDocument descriptors = new XmlDocument();
            descriptors.Load(args[2]);
            MsgDecryptEncryptBase.TempFolder = Path.GetTempPath();
            string msgFile = Path.GetTempFileName();
            MsgEncoder encoder = new MsgEncoder();
            encoder.UpdateEncodeChain(new IMsgEncodeStep[] { new GzipEncodeStep(), new MsgEncryptStep() });
            encoder.Encode(descriptors.DocumentElement, args[3], msgFile);
            FecEncoder.EncodeFile(PacketSize, FecGroupSize, msgFile, Path.GetTempPath());
            byte[] message = File.ReadAllBytes(msgFile);
            File.Delete(msgFile);

            uint msgId = (uint)new Random().Next();
            List<byte[]> packets = Packets(msgId, message);
            List<int> lost = args.Skip(4).Select(int.Parse).ToList();
            using (UdpClient udp = Sender())
            {
                for (int i = 0; i < packets.Count; i++)
                {
                    if (!lost.Contains(i))
                    {
                        udp.Send(packets[i], packets[i].Length, new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1])));
                        Thread.Sleep(1);
                    }
                }
            }
            Console.WriteLine("sent message {0}: {1} packets, {2} left out", msgId, packets.Count, lost.Count);
        }

        public static UdpClient Sender()
        {
            UdpClient udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            return udp;
        }

        /// <summary>The header packet, one packet per PacketSize bytes of the message, and the last packet.</summary>
        public static List<byte[]> Packets(uint msgId, byte[] message)
        {
            uint count = (uint)((message.Length + PacketSize - 1) / PacketSize);
            DgPacket.MessageHeader msgHdr = new DgPacket.MessageHeader { msgType = DgPacket.MsgType.MD3_AP_MSG };
            DgPacket.SegmentHeader segHdr = new DgPacket.SegmentHeader { pktCount = count };
            DgPacket.MakeHostByteOrder(ref msgHdr);
            DgPacket.MakeHostByteOrder(ref segHdr);
            List<byte[]> packets = new List<byte[]> { Packet(msgId, 0, 0, Bytes(msgHdr).Concat(Bytes(segHdr))) };
            for (uint pktNum = 1; pktNum <= count; pktNum++)
            {
                packets.Add(Packet(msgId, pktNum, 0, message.Skip((int)(pktNum - 1) * PacketSize).Take(PacketSize)));
            }
            packets.Add(Packet(msgId, count + 1, 1, new byte[0]));
            return packets;
        }

        private static byte[] Packet(uint msgId, uint pktNum, uint flags, IEnumerable<byte> body)
        {
            DgPacket.PacketHeader hdr = new DgPacket.PacketHeader { msgId = msgId, pktNum = pktNum, flags = flags };
            DgPacket.MakeHostByteOrder(ref hdr);
            return Bytes(hdr).Concat(body).ToArray();
        }

        private static unsafe byte[] Bytes<T>(T value) where T : unmanaged
        {
            byte[] bytes = new byte[sizeof(T)];
            Marshal.Copy((IntPtr)(&value), bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
