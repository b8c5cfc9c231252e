using System;
using System.IO;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// AudioSourceFactory tries this factory before the MP3 one.
    /// </summary>
    class WaveSourceFactory :ISourceFactory
    {
        #region ISourceFactory Members

        /// <returns>null if the file is an invalid format.</returns>
        public IAudioSource GetSourceInstance(string fn)
        {
            try
            {
                return new WaveSource(fn);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// From: http://technet.microsoft.com/en-us/library/cc750580.aspx
        /// </summary>
        public bool IsSupported(string fn)
        {
            
            // Unlike the MP3 check, a missing file throws here instead of returning false.
            FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            #region WavHeader
            // ReadBytes returns fewer bytes for a short file, hence the length check below.
            byte[] header = br.ReadBytes(24);
            // Byte ID Length Description
            // [0-3] ckID FOURCC This chunk ID, must contain "RIFF"
            // [4-7] cksize 4-* Chunk size = Chunk length - 1
            // [8-11] WAVEID FOURCC WaveChunk ID, value fixed to "WAVE"
            // [12-15] fmt FOURCC FmtChunk ID, value fixed to "fmt ". The '\0' must be considered.
            // [16-19] fmtsize DWORD FmtChunk size = FmtChunk length - 8 bytes
            // [20-21] formatID WORD 1-0xFFFE Format ID: 1 = uncompressed PCM
            // [22-23] channels WORD 1-0xFFFE Number of channels: Mono = 1, Stereo = 2
            // [24-27] sampleRate DWORD 1-rate Sample rate: 8000, 44100, ...
            #endregion
            br.Close();
            fs.Close();

            // Accepts only RIFF/WAVE files whose little-endian word at bytes 22-23 is 2 or 6.
            // Everything else gives false and is left to the MP3 check.
            if (header.Length < 24)
                return false;

            // First check for RIFF header
            if (header[0] == 'R' && header[1] == 'I' && header[2] == 'F' && header[3] == 'F' &&
                header[8] == 'W' && header[9] == 'A' && header[10] == 'V' && header[11] == 'E')
            {
                // Now check for N channels and PCM format
                if (header[22] == 6 || header[22] == 2)
                    return header[23] == 0;
            }

            return false;
        }
        #endregion
    }

}
