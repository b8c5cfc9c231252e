using System.Net;
using System.Runtime.InteropServices;

namespace SELREFEN.Msg
{
    /// <summary>
    /// The datagram packets a message travels in, all fields in network byte order. Packet 0 is a
    /// PacketHeader, a MessageHeader and a SegmentHeader; packets 1..pktCount are a PacketHeader and
    /// pktNum's slice of the message; a PacketHeader with flag 1 (last) ends the message.
    /// </summary>
    public static class DgPacket
    {
        public enum MsgType : uint
        {
            MD3_AP_MSG = 3
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PacketHeader
        {
            public uint msgId;
            public uint segNum;
            public uint pktNum;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MessageHeader
        {
            public MsgType msgType;
            /// <summary>Seconds the receiver waits for the next packet; 0 for its default.</summary>
            public uint msgTimeOut;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SegmentHeader
        {
            public uint pktCount;
        }

        // Swapping is its own inverse, so these also turn a host-order header into network order.
        public static void MakeHostByteOrder(ref PacketHeader hdr)
        {
            hdr.msgId = Swap(hdr.msgId);
            hdr.segNum = Swap(hdr.segNum);
            hdr.pktNum = Swap(hdr.pktNum);
            hdr.flags = Swap(hdr.flags);
        }

        public static void MakeHostByteOrder(ref MessageHeader hdr)
        {
            hdr.msgType = (MsgType)Swap((uint)hdr.msgType);
            hdr.msgTimeOut = Swap(hdr.msgTimeOut);
        }

        public static void MakeHostByteOrder(ref SegmentHeader hdr)
        {
            hdr.pktCount = Swap(hdr.pktCount);
        }

        private static uint Swap(uint value)
        {
            return (uint)IPAddress.NetworkToHostOrder((int)value);
        }
    }
}
