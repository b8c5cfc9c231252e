// Stand-in for the IRD (satellite receiver), a device: an SNMP v2c agent on 127.0.0.1 that answers
// Get, Set and GetBulk for the objects of a values file ("oid, type, value" lines, the form that
// IrdInterface.SaveMib writes). Reads take community public or private, writes private; a request
// with another community gets no answer, as from a real receiver. Setting a receiver's channel
// number (<type>.3.1.2.0) tunes it: its current channel (<type>.11.6.0) follows.
//   mono IrdAgent.exe [port [values file]]      (port 1161 and IrdAgent.savemib beside it by default)
namespace IrdAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using SnmpSharpNet;

    public class SnmpAgent
    {
        private const string channelNumberOid = ".3.1.2.0";
        private const string currentChannelOid = ".11.6.0";
        private const int wrongType = 7, notWritable = 17;
        private static readonly Oid sysUpTime = new Oid("1.3.6.1.2.1.1.3.0");
        private readonly SortedDictionary<Oid, AsnType> values = new SortedDictionary<Oid, AsnType>();
        private readonly DateTime started = DateTime.Now;
        private readonly UdpClient udp;

        public int Port { get; private set; }

        /// <param name="port">0 takes any free port</param>
        public SnmpAgent(int port, IEnumerable<string> lines)
        {
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                string[] items = line.Split(new[] { ',' }, 3);
                string value = items[2].Trim();
                switch (items[1].Trim().ToUpper())
                {
                    case "INTEGER32": values[new Oid(items[0])] = new Integer32(value); break;
                    case "IPADDRESS": values[new Oid(items[0])] = new IpAddress(value); break;
                    default: values[new Oid(items[0])] = new OctetString(value); break;
                }
            }
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Close()
        {
            udp.Close();
        }

        private void Serve()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data;
                try
                {
                    data = udp.Receive(ref from);
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    SnmpV2Packet request = SnmpV2Packet.Decode(data);
                    Pdu response = Answer(request);
                    if (response != null)
                    {
                        byte[] reply = new SnmpV2Packet(request.Community, response).Encode();
                        udp.Send(reply, reply.Length, from);
                    }
                }
                catch (SnmpException xcp)
                {
                    Console.WriteLine("Dropped a request from {0}: {1}", from, xcp.Message);
                }
            }
        }

        private Pdu Answer(SnmpV2Packet request)
        {
            Pdu pdu = request.Pdu;
            string community = request.Community.ToString();
            if (community != "private" && (pdu.Type == PduType.Set || community != "public"))
            {
                return null;
            }
            Pdu response = new Pdu(PduType.Response) { RequestId = pdu.RequestId };
            List<Vb> asked = pdu.VbList.ToList();
            lock (values)
            {
                values[sysUpTime] = new Counter(SnmpConstants.SMI_TIMETICKS, (ulong)(DateTime.Now - started).Ticks / 100000);
                // Only Get, Set and GetBulk are handled. A GetNext gets a Response with no
                // bindings in this stub, whereas an SNMP v2c agent answers it with the object
                // after each binding.
                switch (pdu.Type)
                {
                    case PduType.Get:
                        foreach (Vb vb in asked)
                        {
                            AsnType value;
                            response.VbList.Add(vb.Oid, values.TryGetValue(vb.Oid, out value) ? value : new Null(SnmpConstants.SMI_NOSUCHINSTANCE));
                        }
                        break;
                    // Any existing object whose type matches can be set here, sysUpTime included,
                    // whereas an agent following MIB-II answers notWritable for that read-only
                    // object.
                    case PduType.Set:
                        // All or nothing: the first binding that can't be set fails the request.
                        int bad = asked.FindIndex(vb => !values.ContainsKey(vb.Oid) || values[vb.Oid].Type != vb.Value.Type);
                        if (bad >= 0)
                        {
                            response.ErrorStatus = values.ContainsKey(asked[bad].Oid) ? wrongType : notWritable;
                            response.ErrorIndex = bad + 1;
                        }
                        foreach (Vb vb in asked)
                        {
                            response.VbList.Add(vb.Oid, vb.Value);
                            string name = vb.Oid.ToString();
                            if (bad < 0)
                            {
                                values[vb.Oid] = vb.Value;
                                if (name.EndsWith(channelNumberOid))
                                {
                                    values[new Oid(name.Substring(0, name.Length - channelNumberOid.Length) + currentChannelOid)] = vb.Value;
                                }
                            }
                        }
                        break;
                    case PduType.GetBulk:
                        int nonRepeaters = Math.Max(0, Math.Min(pdu.NonRepeaters, asked.Count));
                        foreach (Vb vb in asked.Take(nonRepeaters))
                        {
                            AddNext(response, vb.Oid);
                        }
                        List<Oid> repeaters = asked.Skip(nonRepeaters).Select(vb => vb.Oid).ToList();
                        // Repetitions are bounded only by MaxRepetitions in this stub, whereas an
                        // SNMP agent also truncates a GetBulk response to fit its maximum message
                        // size.
                        for (int repetition = 0; repetition < pdu.MaxRepetitions; repetition++)
                        {
                            repeaters = repeaters.Select(oid => AddNext(response, oid)).ToList();
                        }
                        break;
                }
            }
            return response;
        }

        // The next object in tree order after the given one, or endOfMibView past the last.
        private Oid AddNext(Pdu response, Oid oid)
        {
            Oid next = values.Keys.FirstOrDefault(key => key.CompareTo(oid) > 0);
            response.VbList.Add(next ?? oid, next == null ? new Null(SnmpConstants.SMI_ENDOFMIBVIEW) : values[next]);
            return next ?? oid;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1161;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IrdAgent.savemib");
            SnmpAgent agent = new SnmpAgent(port, File.ReadAllLines(file));
            Console.WriteLine("IRD stand-in answering SNMP v2c on 127.0.0.1:{0} from {1}", agent.Port, file);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
