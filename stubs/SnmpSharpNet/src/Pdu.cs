// Stand-in for the SnmpSharpNet library (not served by NuGet): SNMP v2c messages (RFC 3416) and
// their BER encoding, only as far as SELREFEN.SE.SNMP and the IRD stand-in use them.
namespace SnmpSharpNet
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// BER: each value is a tag octet, a length (one octet below 128, else 0x80 + the count of
    /// length octets that follow) and the content octets.
    /// </summary>
    internal static class Ber
    {
        internal static void Write(MemoryStream to, byte tag, byte[] content)
        {
            to.WriteByte(tag);
            int length = content.Length;
            if (length < 0x80)
            {
                to.WriteByte((byte)length);
            }
            else
            {
                int count = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
                to.WriteByte((byte)(0x80 | count));
                for (int ii = count - 1; ii >= 0; ii--)
                {
                    to.WriteByte((byte)(length >> (8 * ii)));
                }
            }
            to.Write(content, 0, length);
        }

        internal static byte[] Read(byte[] data, ref int position, out byte tag)
        {
            tag = data[position++];
            int length = data[position++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                {
                    length = checked((length << 8) | data[position++]);
                }
            }
            byte[] content = new byte[length];
            Array.Copy(data, position, content, 0, length);
            position += length;
            return content;
        }

        internal static AsnType ReadValue(byte[] data, ref int position)
        {
            byte tag;
            byte[] content = Read(data, ref position, out tag);
            return AsnType.Decode(tag, content);
        }

        // Two's complement in the fewest octets.
        internal static byte[] Signed(long value)
        {
            List<byte> octets = new List<byte>();
            do
            {
                octets.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && octets[0] < 0x80 || value == -1 && octets[0] >= 0x80));
            return octets.ToArray();
        }

        internal static byte[] Unsigned(ulong value)
        {
            List<byte> octets = new List<byte>();
            do
            {
                octets.Insert(0, (byte)value);
                value >>= 8;
            }
            while (value != 0);
            if (octets[0] >= 0x80)
            {
                octets.Insert(0, 0);
            }
            return octets.ToArray();
        }

        internal static long ToSigned(byte[] content)
        {
            long value = (sbyte)content[0];
            for (int ii = 1; ii < content.Length; ii++)
            {
                value = checked(value * 256) | content[ii];
            }
            return value;
        }

        internal static ulong ToUnsigned(byte[] content)
        {
            ulong value = 0;
            foreach (byte octet in content)
            {
                value = checked(value * 256) | octet;
            }
            return value;
        }
    }

    /// <summary>
    /// A variable binding: an object id and its value.
    /// </summary>
    public class Vb
    {
        public Oid Oid { get; private set; }
        public AsnType Value { get; private set; }

        public Vb(Oid oid, AsnType value)
        {
            Oid = oid;
            Value = value;
        }
    }

    public class VbList : IEnumerable<Vb>
    {
        private readonly List<Vb> list = new List<Vb>();

        /// <summary>
        /// A request's binding: the object id with a Null value.
        /// </summary>
        public void Add(Oid oid)
        {
            Add(oid, new Null());
        }

        public void Add(string oid)
        {
            Add(new Oid(oid));
        }

        public void Add(Oid oid, AsnType value)
        {
            list.Add(new Vb(oid, value));
        }

        public void Clear()
        {
            list.Clear();
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Vb this[int index]
        {
            get { return list[index]; }
        }

        public IEnumerator<Vb> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// This stub defines only Get, Response, Set and GetBulk, while SnmpSharpNet's PduType also has
    /// GetNext, Trap, Inform, V2Trap and Report (0xA1, 0xA4, 0xA6 to 0xA8).
    /// </summary>
    public enum PduType : byte
    {
        Get = 0xA0,
        Response = 0xA2,
        Set = 0xA3,
        GetBulk = 0xA5
    }

    public class Pdu
    {
        public PduType Type { get; private set; }
        /// <summary>
        /// Zero until UdpTarget.Request gives the PDU an id of its own.
        /// </summary>
        public int RequestId { get; set; }
        public int ErrorStatus { get; set; }
        public int ErrorIndex { get; set; }
        public VbList VbList { get; private set; }

        public Pdu(PduType type)
        {
            Type = type;
            VbList = new VbList();
        }

        /// <summary>
        /// A GetBulk request carries NonRepeaters and MaxRepetitions where the others carry
        /// ErrorStatus and ErrorIndex.
        /// </summary>
        public int NonRepeaters
        {
            get { return ErrorStatus; }
            set { ErrorStatus = value; }
        }

        public int MaxRepetitions
        {
            get { return ErrorIndex; }
            set { ErrorIndex = value; }
        }

        internal void Encode(MemoryStream to)
        {
            MemoryStream content = new MemoryStream();
            new Integer32(RequestId).Encode(content);
            new Integer32(ErrorStatus).Encode(content);
            new Integer32(ErrorIndex).Encode(content);
            MemoryStream list = new MemoryStream();
            foreach (Vb vb in VbList)
            {
                MemoryStream binding = new MemoryStream();
                vb.Oid.Encode(binding);
                vb.Value.Encode(binding);
                Ber.Write(list, SnmpConstants.SMI_SEQUENCE, binding.ToArray());
            }
            Ber.Write(content, SnmpConstants.SMI_SEQUENCE, list.ToArray());
            Ber.Write(to, (byte)Type, content.ToArray());
        }

        internal static Pdu Decode(byte type, byte[] content)
        {
            // Because of the four-member enum, a message carrying a GetNext, trap, inform or
            // report PDU throws SnmpInvalidPduTypeException here in this stub, where SnmpSharpNet
            // accepts those PDU types.
            if (!Enum.IsDefined(typeof(PduType), type))
            {
                throw new SnmpInvalidPduTypeException("Invalid PDU type 0x" + type.ToString("X2"));
            }
            int position = 0;
            Pdu pdu = new Pdu((PduType)type);
            pdu.RequestId = (Integer32)Ber.ReadValue(content, ref position);
            pdu.ErrorStatus = (Integer32)Ber.ReadValue(content, ref position);
            pdu.ErrorIndex = (Integer32)Ber.ReadValue(content, ref position);
            byte[] list = Ber.Read(content, ref position, out type);
            for (position = 0; position < list.Length;)
            {
                byte[] binding = Ber.Read(list, ref position, out type);
                int inBinding = 0;
                pdu.VbList.Add((Oid)Ber.ReadValue(binding, ref inBinding), Ber.ReadValue(binding, ref inBinding));
            }
            return pdu;
        }
    }

    /// <summary>
    /// An SNMP v2c message: version 1 on the wire, the community and one PDU.
    /// </summary>
    public class SnmpV2Packet
    {
        public OctetString Community { get; private set; }
        public Pdu Pdu { get; private set; }

        public SnmpV2Packet(OctetString community, Pdu pdu)
        {
            Community = community;
            Pdu = pdu;
        }

        public byte[] Encode()
        {
            MemoryStream content = new MemoryStream();
            new Integer32((int)SnmpVersion.Ver2).Encode(content);
            Community.Encode(content);
            Pdu.Encode(content);
            MemoryStream message = new MemoryStream();
            Ber.Write(message, SnmpConstants.SMI_SEQUENCE, content.ToArray());
            return message.ToArray();
        }

        public static SnmpV2Packet Decode(byte[] data)
        {
            try
            {
                int position = 0;
                byte tag;
                byte[] message = Ber.Read(data, ref position, out tag);
                position = 0;
                if ((Integer32)Ber.ReadValue(message, ref position) != (int)SnmpVersion.Ver2)
                {
                    throw new SnmpInvalidVersionException("Not an SNMP v2c message");
                }
                OctetString community = (OctetString)Ber.ReadValue(message, ref position);
                byte[] pdu = Ber.Read(message, ref position, out tag);
                return new SnmpV2Packet(community, Pdu.Decode(tag, pdu));
            }
            catch (Exception xcp) when (!(xcp is SnmpException))
            {
                throw new SnmpDecodingException("Malformed SNMP message: " + xcp.Message);
            }
        }
    }
}
