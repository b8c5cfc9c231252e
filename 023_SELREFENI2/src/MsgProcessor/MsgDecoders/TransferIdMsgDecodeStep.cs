/*
 * Decode step that appends the descriptor's Id element, followed by a newline, to a per-day file
 * under Config.LogRoot, then returns the payload path unchanged.
 */
using System;
using System.IO;
using System.Xml;

using SELREFEN.I2.MsgEncode;
using SELREFEN.I2.Util;
using SELREFEN.Util;


namespace SELREFEN.I2.MsgProcessor.MsgDecoders
{
	public class TransferIdMsgDecodeStep : IMsgDecodeStep
	{
		/// <summary>
		/// A static lock object shared by all instances, so concurrent jobs in this process append
		/// to the daily file one at a time.
		/// </summary>
		private static readonly string lockMe = "fooBar";


		private MsgContext msgContext;


		public TransferIdMsgDecodeStep(MsgContext msgContext)
		{
			this.msgContext = msgContext;
		}

		public string Decode(string payloadFile, XmlElement descriptor)
		{
			LogTransferId(descriptor.SelectSingleNode("Id"), msgContext);
			return payloadFile;
		}
		
		public string Tag
		{
			get { return "TransferId"; }
		}


		private static void LogTransferId(XmlNode id, MsgContext msgContext)
		{
			lock (lockMe)
			{
				DateTime utcNow = DateTime.UtcNow;
				// The name is the headend id, an underscore, and the UTC date as yyyyMMdd, so each
				// headend starts a new file every UTC day.
				string fileName = string.Format("{0}_{1}.xml",
					msgContext.MachineConfig.GetHeadendId(), utcNow.ToString("yyyyMMdd"));
				string filePath = Path.Combine(Config.LogRoot, fileName);
				StreamWriter stream = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read));
				NoNamespaceXmlWriter nsXmlWriter = new NoNamespaceXmlWriter(stream);

				id.WriteTo(nsXmlWriter);
				nsXmlWriter.WriteRaw("\n");
				nsXmlWriter.Close();
			}
		}
	}
}
