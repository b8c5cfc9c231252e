/*
 * Passes each block's bytes to an OfflineDecoder and ignores the id. Setup must run before
 * WriteData, since it creates the decoder, and Teardown disposes it.
 */
using SELREFEN.I2.Common;
using SELREFEN.Tsii;

namespace SELREFEN.I2.DataPump.DataSinks
{
	class T2DataSink : IDataSink
	{
		private OfflineDecoder decoder;

		public void Setup()
		{
			decoder = new OfflineDecoder(new SafeBoard(), Permissions.Sink);
		}

		public void Teardown()
		{
			decoder.Dispose();
			decoder = null;
		}

		public void WriteData(ulong id, byte[] data)
		{
			decoder.Write(data);
		}
	}
}
