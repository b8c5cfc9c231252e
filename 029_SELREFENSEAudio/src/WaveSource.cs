/*
 * Streams a WAV file's samples in a PCM format the caller chooses. Construction reads the header
 * for duration and format, then closes the file. The first ReadData opens the file again and wraps
 * it in a conversion stream when the requested format differs. The stream closes at the first
 * short read or on an exception, and the next ReadData reopens it from the start.
 */
using System;
using System.Linq;

using NAudio;
using NAudio.Wave;


namespace SELREFEN.SE.Audio
{
    class WaveSource: IAudioSource
    {
        private WaveStream reader;
        private NAudio.Wave.WaveFormat format;
        private TimeSpan totalTime;
        private string fileName;

      
        public WaveSource(string fn)
        {
            this.fileName = fn;

            LoadFileInfo(fn);
        }


        public TimeSpan TotalTime
        {
            get { return this.totalTime; }
        }

        public string FileName
        {
            get { return this.fileName; }
        }

        public int SampleRate
        {
            // Comes from the file header read at construction, not from the output format.
            get { return format == null ? 0 : format.SampleRate; }
        }

        public int Bits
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
            // Ignores its value; the output format comes from the ReadData arguments.
            set
            {
            }
        }

        public int ReadData(byte[] buffer, int count, int rate, int bits, int channels, ref bool eof)
        {

            if (reader == null) Open(rate, bits, channels);

            try
            {
                int result = reader.Read(buffer, 0, count);
                // A read shorter than count marks the end of this source's data.
                eof = result < count;
                if (eof) Close();

                return result;
            }
            catch (Exception)
            {
                // Clears reader before rethrowing so the next call reopens the file.
                this.Close();
                throw;
            }

        }

        private void Open(int rate, int bits, int channels)
        {
            WaveFileReader wfr = new WaveFileReader(fileName);
            WaveFormat f = new WaveFormat(rate, bits, channels);

            // For example, a 44100 Hz stereo file read for the default 48000 Hz, 16-bit, 6-channel
            // writer goes through the conversion stream.
            if (!f.Equals(wfr.WaveFormat))
            {
                // Stream format is different from the format the composer/player expects
                // So we must convert the stream to the expected format.

                reader = new PcmConversionStream(f, wfr);
            }
            else
            {
                reader = wfr;
            }

        }

        private void Close()
        {
            this.reader.Close();
            this.reader = null;
        }

        private void LoadFileInfo(string fn)
        {
            // Exceptions from reading the header propagate out of the constructor;
            // WaveSourceFactory turns a FormatException into null.
            WaveFileReader wfr = new WaveFileReader(fn);
            totalTime = wfr.TotalTime;
            format = wfr.WaveFormat;
            wfr.Close();
        }
        
    }
}
