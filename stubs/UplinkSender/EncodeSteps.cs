// Part of the uplink stand-in (stubs/UplinkSender): the encode steps of the Gzip and Decrypt descriptors.
using System.Xml;

using SELREFEN.I2.MsgEncode.ProcessingSteps;

namespace UplinkSender
{
    public class MsgEncryptStep : MsgDecryptEncryptBase, IMsgEncodeStep
    {
        public string Encode(string payloadFile, XmlElement descriptor)
        {
            return Transform(payloadFile, descriptor, true);
        }
    }

    public class GzipEncodeStep : IMsgEncodeStep
    {
        public string Tag
        {
            get { return "Gzip"; }
        }

        public string Encode(string payloadFile, XmlElement descriptor)
        {
            return new GzipMsgEncoderDecoder().Encode(payloadFile, descriptor);
        }
    }
}
