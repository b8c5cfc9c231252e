using System;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// Sequential audio reader that delivers bytes in the format the caller passes to ReadData.
    /// </summary>
    public interface IAudioSource
    {
        TimeSpan TotalTime
        {
            get;
        }
        string FileName
        {
            get;
        }

        int SampleRate
        {
            get;
        }

        int Bits
        {
            get;
        }

        int Channels
        {
            get;
        }

        /// <summary>
        /// Gets or sets the NAudio.Wav.WaveFormat for this stream to read.
        /// In most cases, it is a good idea to set the output format to the format 
        /// of the DirectSound buffer to which the wav data is written.
        /// By providing a format, dynamic decoding of the audio stream
        /// to PCM occurs before the byte data is returned to you.
        /// Recommended for .mp3 files to maximize compatibility.       
        /// Note: not all implementations provide this.
        /// </summary>
        NAudio.Wave.WaveFormat Format { get; set; }

        /// <summary>
        /// Fills buffer from index 0 with up to count bytes in the given format, and sets eof when
        /// the source is exhausted. The shown implementations return fewer than count only at the
        /// end.
        /// </summary>
        int ReadData(byte[] buffer, int count, int rate, int bits, int channels, ref bool eof);
    }
}
