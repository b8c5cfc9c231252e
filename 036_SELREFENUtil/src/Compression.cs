/*
 * Compresses a string to Base64 text and back, with Deflate or GZip. Compress and Decompress share
 * one framing: the UTF-8 bytes are compressed, a 4-byte uncompressed length in machine byte order
 * is put in front, and the whole is Base64-encoded. Each public method only supplies a lambda that
 * runs the chosen stream over a MemoryStream.
 */
using System;
using System.Text;

using System.IO;
using System.IO.Compression;

namespace SELREFEN.Util
{
    public static class Compression
    {
        public static string DeflateCompress(string text)
        {
            return Compress(text, (ms, b, len) =>
            {
                // leaveOpen is true, so disposing the DeflateStream flushes its last block into ms
                // without closing ms, which Compress still reads.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(b, 0, len);
            });
        }
        public static string DeflateUncompress(string text)
        {
            return Decompress(text, (ms, b, len) =>
            {
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress, true))
                    ReadFully(ds, b, len);
            });
        }

        public static string GZipCompress(string text)
        {
            return Compress(text, (ms, b, len) =>
            {
                using (var ds = new GZipStream(ms, CompressionMode.Compress, true))
                    ds.Write(b, 0, len);
            });
        }
        public static string GZipUncompress(string text)
        {
            return Decompress(text, (ms, b, len) =>
            {
                using (var ds = new GZipStream(ms, CompressionMode.Decompress, true))
                    ReadFully(ds, b, len);
            });
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops until length bytes arrive or the
        /// stream ends; on an early end the rest of buf stays zero.
        /// </summary>
        private static void ReadFully(Stream stream, byte[] buf, int length)
        {
            var total = 0;
            while (total < length)
            {
                var count = stream.Read(buf, total, length - total);
                if (count == 0)
                    break;
                total += count;
            }
        }

        private delegate void CompressionDelegate(MemoryStream ms, byte[] buf, int length);

        private static string Compress(string text, CompressionDelegate dlg)
        {
            var buf = Encoding.UTF8.GetBytes(text);

            using (var ms = new MemoryStream())
            {
                dlg(ms, buf, buf.Length);

                ms.Position = 0;
                var cbuf = new byte[ms.Length];
                ms.Read(cbuf, 0, cbuf.Length);
                var bx = new byte[cbuf.Length + 4];
                Buffer.BlockCopy(cbuf, 0, bx, 4, cbuf.Length);
                // The prefix holds the uncompressed byte count; for example "hé" is 3 UTF-8 bytes,
                // so the first 4 bytes hold 3.
                Buffer.BlockCopy(BitConverter.GetBytes(buf.Length), 0, bx, 0, 4);

                return Convert.ToBase64String(bx);
            }
        }

        private static string Decompress(string compressedText, CompressionDelegate dlg)
        {
            var buf = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                // The length prefix sizes the output buffer, so the delegate knows how many bytes
                // to read back.
                var ix = BitConverter.ToInt32(buf, 0);
                ms.Write(buf, 4, buf.Length - 4);
                var result = new byte[ix];

                // Rewinding is needed because the write left the position at the end, where the
                // decompressor would read nothing.
                ms.Position = 0;
                dlg(ms, result, result.Length);

                return Encoding.UTF8.GetString(result);
            }
        }
    }
}
