/*
 * Writes each block's bytes in arrival order to one FileStream opened with OpenOrCreate and
 * ignores the id; Dispose closes the stream, and Setup and Teardown do nothing.
 */
using System;
using System.IO;

namespace SELREFEN.I2.DataPump.DataSinks
{
	class FileDataSink : IDataSink, IDisposable
	{
		private readonly FileStream fs;

		public FileDataSink(string fileName)
		{
			fs = new FileStream(fileName, FileMode.OpenOrCreate); 
		}

		public void WriteData(ulong id, byte[] data)
		{
			fs.Write(data, 0, data.Length);
		}

		public void Dispose()
		{
			fs.Close();
		}

		#region IDataSink Members

		public void Setup()
		{
		}

		public void Teardown()
		{
		}

		#endregion
	}
}
