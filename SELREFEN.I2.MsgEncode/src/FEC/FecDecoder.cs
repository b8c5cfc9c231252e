using System;
using System.IO;
using System.Linq;
using System.Net;

using SELREFEN.Util.Logging;

namespace SELREFEN.I2.MsgEncode.FEC
{
    /// <summary>
    /// Rebuilds the blocks of a FecEncoder file that were lost (zero or missing, so failing their
    /// MD5) and replaces the file with the data alone.
    /// </summary>
    public static class FecDecoder
    {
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
                    int content = packetSize - FecEncoder.HeaderSize;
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
                                FecEncoder.Xor(parity, group[i]);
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
                            output.Write(group[i], FecEncoder.HeaderSize, length);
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
            return FecEncoder.Hash(block).SequenceEqual(block.Take(16));
        }
    }
}
