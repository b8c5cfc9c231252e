/*
 * Decode step that builds a work request from the descriptor, sends it through MsgContext, and
 * returns the payload path unchanged.
 */
using System.Xml;

using SELREFEN.I2.Util;
using SELREFEN.I2.MsgEncode;
using SELREFEN.I2.MsgEncode.FEC;
using SELREFEN.Util.Logging;


namespace SELREFEN.I2.MsgProcessor.MsgDecoders
{
	internal class ExecMsgDecodeStep : IMsgDecodeStep
	{
		private MsgContext msgContext;

		public ExecMsgDecodeStep(MsgContext msgContext)
		{
			this.msgContext = msgContext;
		}

		public string Tag
		{
			get { return "Exec"; }
		}


		public string Decode(string payloadFile, XmlElement descriptor)
		{
			string workRequest = BuildWorkRequest(payloadFile, descriptor);
			msgContext.SendExecutionerWorkRequest(workRequest);
			return payloadFile;
		}

		private string BuildWorkRequest(string payloadFile, XmlElement descriptor)
		{
			// The attribute is a format string: "storeData(filename={0}, datatype=X)" with payload
			// c:\d\m.xml yields "storeData(filename=c:\d\m.xml, datatype=X)".
			string workReqName = descriptor.GetAttribute("workRequest");
			return string.Format(workReqName, payloadFile);
		}
	}
}
