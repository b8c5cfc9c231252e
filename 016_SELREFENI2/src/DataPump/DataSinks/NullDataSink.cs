/*
 * Discards every block; Setup falls back to it when no T2 sink could be set up.
 */
namespace SELREFEN.I2.DataPump.DataSinks
{
	class NullDataSink : IDataSink
	{
		public void WriteData (ulong id, byte[] bytes)
		{
		}

		public void Setup ()
		{
		}

		public void Teardown ()
		{
		}
	}
}
