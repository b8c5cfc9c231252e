/*
 * Stores a UDP client and an endpoint built from the given address and port at construction; its
 * WriteData, Setup and Teardown methods have empty bodies.
 */
using System.Net;
using System.Net.Sockets;

namespace SELREFEN.I2.DataPump.DataSinks
{
	class UDPDataSink : IDataSink
	{
		private UdpClient udpClient;
		private IPEndPoint ipEndPoint;

		private readonly IPAddress ipAddr;
		private int udpPort;

		public UDPDataSink(IPAddress addr, int port)
		{
			ipAddr = addr;
			udpPort = port;
			udpClient = new UdpClient();
			ipEndPoint = new IPEndPoint(ipAddr, port);
		}

		#region IDataSink Members

		public void WriteData(ulong id, byte[] bytes)
		{
		}

		public void Setup()
		{
		}

		public void Teardown()
		{
		}

		#endregion
	}
}
