/*
 * Forwards the WCF IDataPump calls to DataPumpApp's static queue methods, catching any exception
 * and logging only its message so the failure does not reach the caller.
 */
using System;
using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.DataPump.WCF
{
	public class DataPumpWCFService : IDataPump
	{
		public void EnqueueFile(string fileName, ulong id)
		{
			try
			{
				DataPumpApp.EnqueueFile(fileName, id);
			}
			catch (Exception e)
			{
				Log.Error("unhandled exception while performing EnqueueFile:\n{0}", e.Message);
			}
		}

		public void DequeueFile(string fileName)
		{
			try
			{
				DataPumpApp.DequeueFile(fileName);
			}
			catch (Exception e)
			{
				Log.Error("unhandled exception while performing DequeueFile:\n{0}", e.Message);
			}
		}
	}
}
