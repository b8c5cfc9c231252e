/*
 * Decode step that passes the payload path through only when one of the descriptor's HeadendId
 * child elements exactly matches this machine's headend id. Otherwise it returns null, including
 * when there are no HeadendId elements.
 */
using System.Xml;

using SELREFEN.I2.MsgEncode;

namespace SELREFEN.I2.MsgProcessor.MsgDecoders
{
	public class CheckHeadendIdMsgDecodeStep : IMsgDecodeStep
	{
		private MsgContext msgContext;


		public CheckHeadendIdMsgDecodeStep(MsgContext msgContext)
		{
			this.msgContext = msgContext;
		}


		public string Tag
		{
			get { return "CheckHeadendId"; }
		}

		public string Decode(string payloadFile, XmlElement descriptor)
		{
			string headendId = msgContext.MachineConfig.GetHeadendId();

			bool found = false;
			foreach (XmlElement idElem in descriptor.SelectNodes("HeadendId"))
			{
				if (idElem.InnerText == headendId)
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
