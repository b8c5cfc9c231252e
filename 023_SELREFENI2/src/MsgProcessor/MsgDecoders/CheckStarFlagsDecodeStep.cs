/*
 * Decode step that passes the payload path through when MachineConfig.HasFlag accepts the text of
 * any Flag child of the descriptor. Otherwise it returns null, including when no Flag elements are
 * listed.
 */
using System.Xml;

using SELREFEN.I2.MsgEncode;

namespace SELREFEN.I2.MsgProcessor.MsgDecoders
{
	public class CheckStarFlagsDecodeStep : IMsgDecodeStep
	{
		private MsgContext msgContext;


		public CheckStarFlagsDecodeStep(MsgContext msgContext)
		{
			this.msgContext = msgContext;
		}


		public string Tag
		{
			get { return "CheckStarFlags"; }
		}
                                                          
		public string Decode(string payloadFile, XmlElement descriptor)
		{
			bool found = false;
			foreach (XmlElement flagElem in descriptor.SelectNodes("Flag"))
			{
				if (msgContext.MachineConfig.HasFlag(flagElem.InnerText))
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				return null;
			}
			return payloadFile;
		}
	}
}
