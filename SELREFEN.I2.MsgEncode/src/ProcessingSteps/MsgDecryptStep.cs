/*
 * Decode step for Decrypt descriptors: runs the base class's AES transform in the decrypting
 * direction.
 */
using System.Xml;

namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    public class MsgDecryptStep : MsgDecryptEncryptBase, IMsgDecodeStep
    {
        public string Decode(string payloadFile, XmlElement descriptor)
        {
            return Transform(payloadFile, descriptor, false);
        }
    }
}
