using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace SELREFEN.I2.MsgEncode.FEC
{
    /// <summary>
    /// Forward error correction in packet-sized blocks. Each block is the MD5 of the rest of the
    /// block (16 bytes), the length of the data (4 bytes, network byte order), the group size
    /// (4 bytes, network byte order) and content. After every group of data blocks (the last
    /// group may be shorter) comes a parity block whose content is the XOR of theirs, so a group
    /// survives the loss of any one of its blocks.
    /// </summary>
    public static class FecEncoder
    {
        internal const int HeaderSize = 24;

        /// <summary>Replaces the file with its FEC blocks.</summary>
        public static void EncodeFile(int packetSize, int groupSize, string file, string workDir)
        {
            string outFile = Path.Combine(workDir, Path.GetFileName(file) + ".fec");
            byte[] block = new byte[packetSize];
            byte[] parity = new byte[packetSize];
            int dataLength = (int)new FileInfo(file).Length;
            using (FileStream input = File.OpenRead(file))
            using (FileStream output = File.Create(outFile))
            {
                int inGroup = 0;
                while (input.Read(block, HeaderSize, packetSize - HeaderSize) > 0)
                {
                    Seal(block, dataLength, groupSize, output);
                    Xor(parity, block);
                    Array.Clear(block, 0, packetSize);
                    if (++inGroup == groupSize || input.Position == dataLength)
                    {
                        Seal(parity, dataLength, groupSize, output);
                        Array.Clear(parity, 0, packetSize);
                        inGroup = 0;
                    }
                }
            }
            File.Copy(outFile, file, true);
            File.Delete(outFile);
        }

        private static void Seal(byte[] block, int dataLength, int groupSize, Stream output)
        {
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataLength)), 0, block, 16, 4);
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(groupSize)), 0, block, 20, 4);
            Array.Copy(Hash(block), block, 16);
            output.Write(block, 0, block.Length);
        }

        internal static byte[] Hash(byte[] block)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(block, 16, block.Length - 16);
            }
        }

        internal static void Xor(byte[] into, byte[] block)
        {
            for (int i = HeaderSize; i < block.Length; i++)
            {
                into[i] ^= block[i];
            }
        }
    }
}
