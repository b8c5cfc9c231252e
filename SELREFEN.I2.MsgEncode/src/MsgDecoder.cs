using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgEncode
{
    /// <summary>
    /// Decodes a message file: the length of its descriptor document (4 bytes, network byte order),
    /// the document (UTF-8; each child of its root element a descriptor) and the payload. The
    /// descriptors are applied in order, each by the step whose Tag is the descriptor's name.
    /// </summary>
    public class MsgDecoder
    {
        private readonly Dictionary<string, IMsgDecodeStep> steps = new Dictionary<string, IMsgDecodeStep>();

        public void UpdateDecodeChain(IEnumerable<IMsgDecodeStep> chain)
        {
            foreach (IMsgDecodeStep step in chain)
            {
                steps[step.Tag] = step;
            }
        }

        /// <returns>the decoded payload file, or null when a step dropped the message</returns>
        public string Decode(string msgFile)
        {
            XmlDocument descriptors = new XmlDocument();
            string payloadFile = Toolbox.GetTempFileName(Path.GetDirectoryName(msgFile), Path.GetFileNameWithoutExtension(msgFile) + "-", ".i2m");
            using (FileStream input = File.OpenRead(msgFile))
            {
                BinaryReader reader = new BinaryReader(input);
                descriptors.LoadXml(Encoding.UTF8.GetString(reader.ReadBytes(IPAddress.NetworkToHostOrder(reader.ReadInt32()))));
                using (FileStream output = File.Create(payloadFile))
                {
                    Toolbox.CopyStream(input, output);
                }
            }

            foreach (XmlElement descriptor in descriptors.DocumentElement.SelectNodes("*"))
            {
                IMsgDecodeStep step;
                if (!steps.TryGetValue(descriptor.Name, out step))
                {
                    throw new InvalidDataException(string.Format("no decode step for descriptor {0}", descriptor.Name));
                }
                string decoded = step.Decode(payloadFile, descriptor);
                if (decoded != payloadFile)
                {
                    File.Delete(payloadFile);
                }
                if (decoded == null)
                {
                    Log.Info("message {0} dropped at step {1}", msgFile, step.Tag);
                    return null;
                }
                payloadFile = decoded;
            }
            return payloadFile;
        }
    }
}
