using System;
using System.Linq;
using SnmpSharpNet;
using Xunit;

namespace SELREFEN.Tests.Snmp
{
    public class BerTests
    {
        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLower();
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void RequestsAreEncodedAsNetSnmpSendsThem()
        {
            // Captured from net-snmp: snmpset -v2c -c private ... 1.3.6.1.4.1.1166.1.621.3.1.2.0 i -300
            Pdu set = new Pdu(PduType.Set) { RequestId = 0x1b3d5b };
            set.VbList.Add(new Oid("1.3.6.1.4.1.1166.1.621.3.1.2.0"), new Integer32(-300));
            Assert.Equal("3031020101040770726976617465a32302031b3d5b02010002010030163014060e2b06010401890e01846d030102000202fed4",
                Hex(new SnmpV2Packet(new OctetString("private"), set).Encode()));

            // snmpbulkget -v2c -c public -Cn0 -Cr5 ... 1.3.6.1.4.1.1166.1
            Pdu bulk = new Pdu(PduType.GetBulk) { RequestId = 0x35a6cebe, NonRepeaters = 0, MaxRepetitions = 5 };
            bulk.VbList.Add(new Oid("1.3.6.1.4.1.1166.1"));
            string bulkHex = "302902010104067075626c6963a51c020435a6cebe020100020105300e300c06082b06010401890e010500";
            Assert.Equal(bulkHex, Hex(new SnmpV2Packet(new OctetString("public"), bulk).Encode()));
            Pdu decoded = SnmpV2Packet.Decode(Bytes(bulkHex)).Pdu;
            Assert.Equal(new object[] { PduType.GetBulk, 0x35a6cebe, 0, 5, "1.3.6.1.4.1.1166.1", SnmpConstants.SMI_NULL },
                new object[] { decoded.Type, decoded.RequestId, decoded.NonRepeaters, decoded.MaxRepetitions, decoded.VbList[0].Oid.ToString(), decoded.VbList[0].Value.Type });
        }

        [Fact]
        public void EveryValueTypeComesBackAsItWasSent()
        {
            AsnType[] values =
            {
                new Integer32(int.MinValue), new Integer32(128), new Integer32(-129),
                new OctetString(new string('x', 300)), new OctetString(new byte[] { 0, 0x0A, 0xFF }),
                new IpAddress("10.1.200.255"), new Oid("1.3.6.1.4.1.1166.4294967295"), new Null(),
                new Counter(SnmpConstants.SMI_COUNTER32, uint.MaxValue), new Counter(SnmpConstants.SMI_GAUGE32, 0),
                new Counter(SnmpConstants.SMI_TIMETICKS, 360012), new Counter(SnmpConstants.SMI_COUNTER64, ulong.MaxValue),
                new Null(SnmpConstants.SMI_NOSUCHOBJECT), new Null(SnmpConstants.SMI_NOSUCHINSTANCE), new Null(SnmpConstants.SMI_ENDOFMIBVIEW)
            };
            Pdu response = new Pdu(PduType.Response) { RequestId = -7, ErrorStatus = 17, ErrorIndex = 3 };
            foreach (AsnType value in values)
            {
                response.VbList.Add(new Oid("2.999.3"), value);
            }
            Pdu decoded = SnmpV2Packet.Decode(new SnmpV2Packet(new OctetString("public"), response).Encode()).Pdu;

            Assert.Equal(new object[] { PduType.Response, -7, 17, 3 }, new object[] { decoded.Type, decoded.RequestId, decoded.ErrorStatus, decoded.ErrorIndex });
            Assert.Equal(values.Select(v => SnmpConstants.GetTypeName(v.Type) + " " + v), decoded.VbList.Select(vb => SnmpConstants.GetTypeName(vb.Value.Type) + " " + vb.Value));
            Assert.All(decoded.VbList, vb => Assert.Equal("2.999.3", vb.Oid.ToString()));
            Assert.Equal("00 0A FF", decoded.VbList[4].Value.ToString());
            Assert.Equal("01:00:00.1200000", decoded.VbList[10].Value.ToString());
            Assert.Equal("SNMP No-Such-Instance", decoded.VbList[13].Value.ToString());
        }

        [Fact]
        public void BadMessagesRaiseTheExceptionsIrdInterfaceCatches()
        {
            // version 0 (v1), an unknown PDU tag (0xA9), and a message cut short
            Assert.Throws<SnmpInvalidVersionException>(() => SnmpV2Packet.Decode(Bytes("3011020100040170a009020101020100020100")));
            Assert.Throws<SnmpInvalidPduTypeException>(() => SnmpV2Packet.Decode(Bytes("3011020101040170a909020101020100020100")));
            Assert.Throws<SnmpDecodingException>(() => SnmpV2Packet.Decode(Bytes("302902010104067075626c6963a51c0204")));
        }
    }
}
