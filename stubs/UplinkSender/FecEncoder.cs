// Part of the uplink stand-in (stubs/UplinkSender): FEC-encodes a message for the packets it sends.
using System;
using System.IO;
using System.Net;

using SELREFEN.I2.MsgEncode.FEC;

namespace UplinkSender
{
    /// <summary>
    /// The blocks that FecDecoder reads: after every group of data blocks (the last group may be
    /// shorter) a parity block whose content is the XOR of theirs.
    /// </summary>
    public static class FecEncoder
    {
        private const int HeaderSize = FecDecoder.HeaderSize;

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
                    FecDecoder.Xor(parity, block);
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
            Array.Copy(FecDecoder.Hash(block), block, 16);
            output.Write(block, 0, block.Length);
        }
    }
}
