// Part of the uplink stand-in (stubs/UplinkSender): makes the message files that MsgDecoder (SELREFEN.I2.MsgEncode) reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using SELREFEN.Util;

namespace UplinkSender
{
    /// <summary>
    /// Makes the message files that MsgDecoder reads: the payload goes through the encode step of
    /// each descriptor, last to first (descriptors without one, such as checks, only travel along).
    /// </summary>
    public class MsgEncoder
    {
        private readonly Dictionary<string, IMsgEncodeStep> steps = new Dictionary<string, IMsgEncodeStep>();

        public void UpdateEncodeChain(IEnumerable<IMsgEncodeStep> chain)
        {
            foreach (IMsgEncodeStep step in chain)
            {
                steps[step.Tag] = step;
            }
        }

        public void Encode(XmlElement descriptors, string payloadFile, string msgFile)
        {
            XmlNodeList list = descriptors.SelectNodes("*");
            string encoded = payloadFile;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                IMsgEncodeStep step;
                if (steps.TryGetValue(list[i].Name, out step))
                {
                    string next = step.Encode(encoded, (XmlElement)list[i]);
                    if (encoded != payloadFile)
                    {
                        File.Delete(encoded);
                    }
                    encoded = next;
                }
            }

            byte[] header = Encoding.UTF8.GetBytes(descriptors.OuterXml);
            using (FileStream output = File.Create(msgFile))
            {
                output.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(header.Length)), 0, 4);
                output.Write(header, 0, header.Length);
                using (FileStream input = File.OpenRead(encoded))
                {
                    Toolbox.CopyStream(input, output);
                }
            }
            if (encoded != payloadFile)
            {
                File.Delete(encoded);
            }
        }
    }
}
