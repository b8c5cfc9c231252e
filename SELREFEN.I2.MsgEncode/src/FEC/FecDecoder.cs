using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgEncode.FEC
{
    /// <summary>
    /// Forward error correction in packet-sized blocks. Each block is the MD5 of the rest of the
    /// block (16 bytes), the length of the data (4 bytes, network byte order), the group size
    /// (4 bytes, network byte order) and content. After every group of data blocks (the last
    /// group may be shorter) comes a parity block whose content is the XOR of theirs, so a group
    /// survives the loss of any one of its blocks. Rebuilds the blocks that were lost (zero or
    /// missing, so failing their MD5) and replaces the file with the data alone.
    /// </summary>
    public static class FecDecoder
    {
        public const int HeaderSize = 24;

        /// <returns>false when a group lost more blocks than its parity rebuilds</returns>
        public static bool DecodeFile(int packetSize, string file, string workDir)
        {
            string outFile = Path.Combine(workDir, Path.GetFileName(file) + ".data");
            try
            {
                using (FileStream input = File.OpenRead(file))
                using (FileStream output = File.Create(outFile))
                {
                    // every block carries the layout: take it from the first one that arrived whole
                    byte[] block = new byte[packetSize];
                    while (!ReadBlock(input, block))
                    {
                        if (input.Position >= input.Length)
                        {
                            return false;
                        }
                    }
                    int remaining = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(block, 16));
                    int groupSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(block, 20));
                    int content = packetSize - HeaderSize;
                    byte[][] group = Enumerable.Range(0, groupSize + 1).Select(i => new byte[packetSize]).ToArray();

                    input.Position = 0;
                    while (remaining > 0)
                    {
                        int count = Math.Min(groupSize, (remaining + content - 1) / content);
                        byte[] parity = new byte[packetSize];
                        int lost = -1;
                        for (int i = 0; i <= count; i++)
                        {
                            if (ReadBlock(input, group[i]))
                            {
                                Xor(parity, group[i]);
                            }
                            else if (lost >= 0)
                            {
                                return false;
                            }
                            else
                            {
                                lost = i;
                            }
                        }
                        if (lost >= 0)
                        {
                            Log.Info("rebuilt a lost packet of {0}", file);
                            group[lost] = parity;
                        }
                        for (int i = 0; i < count; i++)
                        {
                            int length = Math.Min(content, remaining);
                            output.Write(group[i], HeaderSize, length);
                            remaining -= length;
                        }
                    }
                }
                File.Copy(outFile, file, true);
                return true;
            }
            finally
            {
                File.Delete(outFile);
            }
        }

        /// <returns>whether the block arrived whole</returns>
        private static bool ReadBlock(Stream input, byte[] block)
        {
            int read = input.Read(block, 0, block.Length);
            Array.Clear(block, read, block.Length - read);
            return Hash(block).SequenceEqual(block.Take(16));
        }

        public static byte[] Hash(byte[] block)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(block, 16, block.Length - 16);
            }
        }

        public static void Xor(byte[] into, byte[] block)
        {
            for (int i = HeaderSize; i < block.Length; i++)
            {
                into[i] ^= block[i];
            }
        }
    }
}
