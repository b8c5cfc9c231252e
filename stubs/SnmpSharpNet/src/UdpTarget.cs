// Stand-in for the SnmpSharpNet library (not served by NuGet): sends an SNMP v2c request to an
// agent over UDP and waits for its response, retrying on timeout.
namespace SnmpSharpNet
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public enum SnmpVersion
    {
        Ver2 = 1
    }

    public class AgentParameters
    {
        public SnmpVersion Version { get; private set; }
        public OctetString Community { get; private set; }
        /// <summary>
        /// False: a reply counts only when it comes from the agent's own address and port.
        /// </summary>
        public bool DisableReplySourceCheck { get; set; }

        public AgentParameters(SnmpVersion version, OctetString community)
        {
            Version = version;
            Community = community;
        }
    }

    public class UdpTarget
    {
        private static readonly Random requestIds = new Random();
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly IPEndPoint agent;
        private readonly int timeout, retry;

        /// <param name="timeout">milliseconds to wait for each reply</param>
        /// <param name="retry">how many times a request is sent again after a timeout</param>
        public UdpTarget(IpAddress address, int port, int timeout, int retry)
        {
            agent = new IPEndPoint(address.ToIPAddress(), port);
            this.timeout = timeout;
            this.retry = retry;
        }

        /// <summary>
        /// Requests go out from the given port of the named network interface's IPv4 address.
        /// </summary>
        public UdpTarget(string nicName, int nicPort, IpAddress address, int port, int timeout, int retry)
            : this(address, port, timeout, retry)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == nicName);
            if (nic == null)
            {
                throw new SnmpNetworkException("No network interface named " + nicName);
            }
            IPAddress local = nic.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork);
            socket.Bind(new IPEndPoint(local, nicPort));
        }

        public SnmpV2Packet Request(Pdu pdu, AgentParameters parameters)
        {
            if (pdu.RequestId == 0)
            {
                pdu.RequestId = requestIds.Next(1, int.MaxValue);
            }
            byte[] request = new SnmpV2Packet(parameters.Community, pdu).Encode();
            byte[] buffer = new byte[65535];
            try
            {
                for (int attempt = 0; attempt <= retry; attempt++)
                {
                    socket.SendTo(request, agent);
                    DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
                    // Replies to other requests, and with the check on, from other senders, are passed over.
                    for (TimeSpan left; (left = deadline - DateTime.Now) > TimeSpan.Zero;)
                    {
                        if (!socket.Poll((int)left.TotalMilliseconds * 1000, SelectMode.SelectRead))
                        {
                            break;
                        }
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int length = socket.ReceiveFrom(buffer, ref from);
                        if (!parameters.DisableReplySourceCheck && !from.Equals(agent))
                        {
                            continue;
                        }
                        SnmpV2Packet reply = SnmpV2Packet.Decode(buffer.Take(length).ToArray());
                        if (reply.Pdu.Type == PduType.Response && reply.Pdu.RequestId == pdu.RequestId)
                        {
                            return reply;
                        }
                    }
                }
            }
            catch (SocketException xcp)
            {
                throw new SnmpNetworkException(xcp.Message);
            }
            throw new SnmpException("Request has reached maximum retries.");
        }

        public void Close()
        {
            socket.Close();
        }
    }
}
