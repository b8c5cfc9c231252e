/*
 * Splits a payload into the messages it carries and decodes each one through the MsgDecoder given
 * at construction. Each length-prefixed part goes to its own temporary file beside the payload, is
 * decoded as a whole message and is deleted afterwards, even when decoding throws. The payload
 * comes back unchanged, so the outer decode neither deletes it nor counts it as dropped, and goes
 * on with the next descriptor.
 */
using System.IO;
using System.Net;
using System.Xml;

using SELREFEN.Util;

namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    /// <summary>
    /// Descriptor &lt;Split/&gt;: the payload is a series of messages, each after its length (4 bytes,
    /// network byte order); each is decoded in turn.
    /// </summary>
    public class SplitMsgStep : IMsgDecodeStep
    {
        private readonly MsgDecoder msgDecoder;

        public SplitMsgStep(MsgDecoder msgDecoder)
        {
            this.msgDecoder = msgDecoder;
        }

        public string Tag
        {
            get { return "Split"; }
        }

        public string Decode(string payloadFile, XmlElement descriptor)
        {
            using (FileStream input = File.OpenRead(payloadFile))
            {
                BinaryReader reader = new BinaryReader(input);
                while (input.Position < input.Length)
                {
                    string part = Toolbox.GetTempFileName(Path.GetDirectoryName(payloadFile), "part-", ".i2m");
                    // The prefix is big-endian, so bytes 00 00 01 00 read as 256 on any host. A
                    // prefix cut short by the end of the file throws EndOfStreamException.
                    File.WriteAllBytes(part, reader.ReadBytes(IPAddress.NetworkToHostOrder(reader.ReadInt32())));
                    try
                    {
                        msgDecoder.Decode(part);
                    }
                    finally
                    {
                        File.Delete(part);
                    }
                }
            }
            return payloadFile;
        }
    }
}
