using System.Xml;

namespace SELREFEN.I2.MsgEncode
{
    /// <summary>
    /// One step of message decoding, applied to each descriptor of a message whose element name is Tag.
    /// </summary>
    public interface IMsgDecodeStep
    {
        string Tag { get; }

        /// <returns>the file the next step works on, or null to drop the message</returns>
        string Decode(string payloadFile, XmlElement descriptor);
    }
}
