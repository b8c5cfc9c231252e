using System.Xml;

namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    public class MsgEncryptStep : MsgDecryptEncryptBase, IMsgEncodeStep
    {
        public string Encode(string payloadFile, XmlElement descriptor)
        {
            return Transform(payloadFile, descriptor, true);
        }
    }
}
