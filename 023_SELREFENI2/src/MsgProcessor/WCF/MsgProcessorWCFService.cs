/*
 * WCF endpoint that forwards each message file path to MsgProcessorApp.Process, as routine or high
 * priority depending on which operation is called.
 */
using System.ServiceModel;

using SELREFEN.I2.WCF;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgProcessor.WCF
{
	public class MsgProcessorWCFService : IMsgProcessor
	{
		public void ProcessMsg(string msgFile)
		{
			MsgProcessorApp.Instance.Process(msgFile, false);
		}

		public void ProcessHighPriorityMsg(string msgFile)
		{
			MsgProcessorApp.Instance.Process(msgFile, true);
		}
	}
}
