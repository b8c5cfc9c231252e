/*
 * Writes composed PCM blocks to a WAV file through NAudio's WaveFileWriter. The format is set at
 * construction, defaulting to 48000 Hz, 16-bit and 6 channels, and can be replaced through Format
 * before Open. Open creates the file once, WriteData appends bytes, and Close finalizes and
 * releases the file so a later Open creates it again.
 */
using System;

using NAudio;
using NAudio.Wave;

namespace SELREFEN.SE.Audio
{
    public class WaveWriter :IAudioWriter
    {
        private WaveFileWriter wfw;
        private WaveFormat format;
        private string fileName;

 

        public WaveWriter(string fn) : this(fn, 48000, 16, 6)
        {
        }

        public WaveWriter(string fn, int rate, int bits, int channels)
        {
            this.fileName = fn;
            this.format = new WaveFormat(rate, bits, channels);
        }
        
        public string FileName
        {
            get { return fileName; }            
        }

        public int SampleRate
        {
            get { return format == null ? 0 : format.SampleRate; }
        }

        public int BitsPerSample
        {
            get { return format == null ? 0 : format.BitsPerSample; }
        }

        public int Channels
        {
            get { return format == null ? 0 : format.Channels; }
        }

        public NAudio.Wave.WaveFormat Format
        {
            get
            {
                return this.format;
            }
            // A new format does not affect a file that is already open; it applies at the next
            // Open.
            set
            {
                this.format = value;
            }
        }

        public void Open()
        {
            // A repeated Open keeps the existing writer and does not recreate the file.
            if (wfw == null)
            {
                this.wfw = new WaveFileWriter(fileName, this.format);
            }
        }

        public void Close()
        {
            // When nothing is open this does nothing, and wfw ends up null either way.
            if (wfw != null)
                wfw.Close();
            wfw = null;
        }

        public void WriteData(byte[] data, int count)
        {
            try
            {
                // Open must come first, otherwise wfw is null and the call throws.
                this.wfw.WriteData(data, 0, count);
            }
            catch (Exception)
            {
                // Closing before rethrowing releases the file even when the write fails.
                this.Close();
                throw;
            }
        }

    }
}
