/*
 * Undoes and applies gzip compression of a payload, one temporary file per call. Decode writes the
 * decompressed bytes beside the payload and Encode writes the compressed ones. Each returns the
 * new file's path and leaves its input in place; MsgDecoder.Decode then deletes the input because
 * the returned name differs. The descriptor carries nothing for this step.
 */
using System.IO;
using System.IO.Compression;
using System.Xml;

using SELREFEN.Util;

namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    /// <summary>
    /// Descriptor &lt;Gzip/&gt;: the payload is gzip compressed.
    /// </summary>
    public class GzipMsgEncoderDecoder : IMsgDecodeStep
    {
        public string Tag
        {
            get { return "Gzip"; }
        }

        public string Decode(string payloadFile, XmlElement descriptor)
        {
            string outFile = Toolbox.GetTempFileName(Path.GetDirectoryName(payloadFile), "gunzip-", ".i2m");
            using (Stream input = new GZipStream(File.OpenRead(payloadFile), CompressionMode.Decompress))
            using (Stream output = File.Create(outFile))
            {
                Toolbox.CopyStream(input, output);
            }
            return outFile;
        }

        public string Encode(string payloadFile, XmlElement descriptor)
        {
            string outFile = Toolbox.GetTempFileName(Path.GetDirectoryName(payloadFile), "gzip-", ".payload");
            // Disposing the GZipStream at the end of this block writes the last compressed block
            // and closes the file, so the file is complete only once the path is returned.
            using (Stream input = File.OpenRead(payloadFile))
            using (Stream output = new GZipStream(File.Create(outFile), CompressionMode.Compress))
            {
                Toolbox.CopyStream(input, output);
            }
            return outFile;
        }
    }
}
