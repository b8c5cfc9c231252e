/*
 * Defines the block type passed from sources to sinks and the two contracts the pump uses.
 * DataPumpTask treats a null from ReadData as no block to write, and passes each block's Id and
 * Bytes to WriteData.
 */
using System.ServiceModel;

using SELREFEN.I2.DataPump.DataSinks;
using SELREFEN.I2.DataPump.DataSources;
using SELREFEN.I2.Util;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.DataPump
{
	public class Data
	{
		public readonly byte[] Bytes;
		public readonly ulong Id;

		public Data(ulong id, byte[] bytes)
		{
			Id = id;
			Bytes = bytes;
		}
	}

	public interface IDataSource
	{
		Data ReadData();
		void Setup();
		void Teardown();

	}

	public interface IDataSink
	{
		void WriteData(ulong id, byte[] bytes);
		void Setup();
		void Teardown();
	}
}
