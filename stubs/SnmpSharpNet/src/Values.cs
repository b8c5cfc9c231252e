// Stand-in for the SnmpSharpNet library (not served by NuGet): the SNMP values that SELREFEN.SE.SNMP
// reads and writes, with their BER (X.690) encoding as SNMP v2c (RFC 3416) carries them.
namespace SnmpSharpNet
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A value of an SNMP message: its type tag and its content octets.
    /// </summary>
    public abstract class AsnType
    {
        public byte Type { get; protected set; }

        internal abstract byte[] Content();

        internal void Encode(MemoryStream to)
        {
            Ber.Write(to, Type, Content());
        }

        internal static AsnType Decode(byte type, byte[] content)
        {
            switch (type)
            {
                case SnmpConstants.SMI_INTEGER: return new Integer32(checked((int)Ber.ToSigned(content)));
                case SnmpConstants.SMI_STRING: return new OctetString(content);
                case SnmpConstants.SMI_OBJECTID: return Oid.Decode(content);
                case SnmpConstants.SMI_IPADDRESS: return new IpAddress(content);
                case SnmpConstants.SMI_COUNTER32:
                case SnmpConstants.SMI_GAUGE32:
                case SnmpConstants.SMI_TIMETICKS:
                case SnmpConstants.SMI_COUNTER64: return new Counter(type, Ber.ToUnsigned(content));
                case SnmpConstants.SMI_NULL:
                case SnmpConstants.SMI_NOSUCHOBJECT:
                case SnmpConstants.SMI_NOSUCHINSTANCE:
                case SnmpConstants.SMI_ENDOFMIBVIEW: return new Null(type);
            }
            // Opaque (0x44) is one of the tags not listed here, so a reply that carries an Opaque
            // value throws at this point. The library itself has an Opaque value type and decodes
            // such replies.
            throw new SnmpDecodingException("Unknown value type 0x" + type.ToString("X2"));
        }
    }

    public class Integer32 : AsnType
    {
        public int Value { get; private set; }

        public Integer32(int value)
        {
            Type = SnmpConstants.SMI_INTEGER;
            Value = value;
        }

        public Integer32(string value) : this(int.Parse(value))
        {
        }

        public static implicit operator int(Integer32 value)
        {
            return value.Value;
        }

        internal override byte[] Content()
        {
            return Ber.Signed(Value);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// The unsigned values: Counter32, Gauge32, TimeTicks (hundredths of a second) and Counter64.
    /// </summary>
    public class Counter : AsnType
    {
        public ulong Value { get; private set; }

        public Counter(byte type, ulong value)
        {
            Type = type;
            Value = value;
        }

        internal override byte[] Content()
        {
            return Ber.Unsigned(Value);
        }

        public override string ToString()
        {
            return Type == SnmpConstants.SMI_TIMETICKS ? TimeSpan.FromTicks((long)Value * 100000).ToString() : Value.ToString();
        }
    }

    public class OctetString : AsnType
    {
        private readonly byte[] data;

        public OctetString(string value) : this(Encoding.UTF8.GetBytes(value))
        {
        }

        public OctetString(byte[] value)
        {
            Type = SnmpConstants.SMI_STRING;
            data = value;
        }

        internal override byte[] Content()
        {
            return data;
        }

        /// <summary>
        /// Printable text as it is; any other octets (a MAC address, say) as hex.
        /// </summary>
        public override string ToString()
        {
            return data.All(b => b >= 0x20 && b < 0x7F) ? Encoding.ASCII.GetString(data) : ToHexString();
        }

        public string ToHexString()
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }
    }

    public class IpAddress : AsnType
    {
        private readonly byte[] address;

        public IpAddress(string value) : this(System.Net.IPAddress.Parse(value).GetAddressBytes())
        {
        }

        internal IpAddress(byte[] value)
        {
            if (value.Length != 4)
            {
                throw new SnmpException("An IpAddress holds four octets");
            }
            Type = SnmpConstants.SMI_IPADDRESS;
            address = value;
        }

        internal System.Net.IPAddress ToIPAddress()
        {
            return new System.Net.IPAddress(address);
        }

        internal override byte[] Content()
        {
            return address;
        }

        public override bool Equals(object obj)
        {
            return obj is IpAddress && obj.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Join(".", address);
        }
    }

    /// <summary>
    /// A value with no content: Null, or one of the v2c exceptions an agent puts in a value's
    /// place (noSuchObject, noSuchInstance, endOfMibView).
    /// </summary>
    public class Null : AsnType
    {
        public Null(byte type = SnmpConstants.SMI_NULL)
        {
            Type = type;
        }

        internal override byte[] Content()
        {
            return new byte[0];
        }

        public override string ToString()
        {
            switch (Type)
            {
                case SnmpConstants.SMI_NOSUCHOBJECT: return "SNMP No-Such-Object";
                case SnmpConstants.SMI_NOSUCHINSTANCE: return "SNMP No-Such-Instance";
                case SnmpConstants.SMI_ENDOFMIBVIEW: return "SNMP End-of-MIB-View";
            }
            return "Null";
        }
    }

    public class Oid : AsnType, IComparable<Oid>
    {
        private readonly uint[] arcs;

        public Oid(string value) : this(Array.ConvertAll(value.Split('.'), uint.Parse))
        {
        }

        public Oid(uint[] value)
        {
            Type = SnmpConstants.SMI_OBJECTID;
            arcs = value;
        }

        public object Clone()
        {
            return new Oid((uint[])arcs.Clone());
        }

        /// <summary>
        /// True when the other OID lies below this one in the tree.
        /// </summary>
        public bool IsRootOf(Oid other)
        {
            return other.arcs.Length > arcs.Length && arcs.SequenceEqual(other.arcs.Take(arcs.Length));
        }

        /// <summary>
        /// The lexicographic order of the MIB tree that GetBulk walks in.
        /// </summary>
        public int CompareTo(Oid other)
        {
            for (int ii = 0; ii < arcs.Length && ii < other.arcs.Length; ii++)
            {
                if (arcs[ii] != other.arcs[ii])
                {
                    return arcs[ii].CompareTo(other.arcs[ii]);
                }
            }
            return arcs.Length.CompareTo(other.arcs.Length);
        }

        public override string ToString()
        {
            return string.Join(".", arcs);
        }

        // The first two arcs share one subidentifier (40 * first + second); each subidentifier is
        // written base 128, high bit set on all but its last octet.
        internal override byte[] Content()
        {
            MemoryStream content = new MemoryStream();
            for (int ii = 1; ii < arcs.Length; ii++)
            {
                uint arc = ii == 1 ? arcs[0] * 40 + arcs[1] : arcs[ii];
                for (int shift = 28; shift > 0; shift -= 7)
                {
                    if (arc >> shift != 0)
                    {
                        content.WriteByte((byte)(0x80 | (arc >> shift) & 0x7F));
                    }
                }
                content.WriteByte((byte)(arc & 0x7F));
            }
            return content.ToArray();
        }

        internal static Oid Decode(byte[] content)
        {
            List<uint> arcs = new List<uint>();
            uint arc = 0;
            foreach (byte octet in content)
            {
                arc = (arc << 7) | (uint)(octet & 0x7F);
                if ((octet & 0x80) == 0)
                {
                    if (arcs.Count == 0)
                    {
                        arcs.Add(Math.Min(arc / 40, 2));
                        arc -= arcs[0] * 40;
                    }
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return new Oid(arcs.ToArray());
        }
    }
}
