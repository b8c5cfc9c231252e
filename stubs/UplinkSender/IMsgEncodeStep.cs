// Part of the uplink stand-in (stubs/UplinkSender): the encode steps of its MsgEncoder.
using System.Xml;

namespace UplinkSender
{
    /// <summary>
    /// The inverse of the decode step with the same Tag; it may add what decoding needs to the descriptor.
    /// </summary>
    public interface IMsgEncodeStep
    {
        string Tag { get; }

        /// <returns>the encoded file</returns>
        string Encode(string payloadFile, XmlElement descriptor);
    }
}
