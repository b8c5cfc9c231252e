/*
 * Returns each received UDP datagram as a block with id 0. The client is bound to the given port,
 * and ReadData blocks in Receive until a datagram arrives, overwriting the ref endpoint with the
 * sender's address. The finalizer closes the client.
 */
using System.Net;
using System.Net.Sockets;

namespace SELREFEN.I2.DataPump.DataSources
{
	class UDPDataSource : IDataSource
	{
		private UdpClient udpClient;
		private IPEndPoint ipEndPoint;

		private IPAddress ipAddr;
		private int udpPort;

		public UDPDataSource(IPAddress addr, int port)
		{
			ipAddr = addr;
			udpPort = port;
			udpClient = new UdpClient(port);
			ipEndPoint = new IPEndPoint(ipAddr, port);
		}

		~UDPDataSource()
		{
			udpClient.Close();
		}

		#region IDataSource Members

		public Data ReadData()
		{
			byte[] data = udpClient.Receive(ref ipEndPoint);
			return new Data(0, data);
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
