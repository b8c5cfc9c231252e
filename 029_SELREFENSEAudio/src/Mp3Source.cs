/*
 * Streams an MP3 file as PCM in a format the caller chooses. The constructor opens the file only
 * to read its duration and decoded PCM format, then closes it. On its first call, ReadData opens a
 * decoding chain and adds a conversion stream when the requested rate, bits or channels differ.
 * The chain closes at the first short read or on an exception, and the next ReadData reopens it
 * from the start of the file.
 */
using System;
using System.Linq;
using NAudio;
using NAudio.Wave;

namespace SELREFEN.SE.Audio
{
    class Mp3Source:IAudioSource
    {
        private NAudio.Wave.WaveStream reader;
        private NAudio.Wave.WaveFormat format;
        private TimeSpan totalTime;
        private string fileName;


        public Mp3Source(string fn)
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
            // Reports the decoded format read at construction, not the format ReadData produces.
            get { return format == null ? 0: format.SampleRate; }
        }

        public int Bits
        {
            get { return format == null ? 0: format.BitsPerSample; }
        }

        public int Channels
        {
            get { return format == null ? 0: format.Channels; }
        }
        /// <summary>
        /// The setter ignores its value; the output format comes from the ReadData arguments.
        /// </summary>
        public NAudio.Wave.WaveFormat Format
        {
            get
            {
                return this.format;
            }
            set
            {
            }
        }

        /// <summary>
        /// rate, bits and channels are used only when the chain is opened, so changing them
        /// mid-stream has no effect until it reopens.
        /// </summary>
        public int ReadData(byte[] buffer, int count, int rate, int bits, int channels, ref bool eof)
        {

            if (reader == null) Open(rate, bits, channels);

            try 
            {
                int result = reader.Read(buffer, 0, count);
                // A short read means end of data; for example, asking for 15360 bytes and getting
                // 4000 sets eof.
                eof = result < count;
                if (eof) Close();

                return result;
            }
            catch (Exception)
            {
                // Closing before rethrowing clears reader, so a later call starts over instead of
                // reusing a failed stream.
                this.Close();
                throw;
            }

        }

        private void Open(int rate, int bits, int channels)
        {
            WaveStream wfr = new Mp3PcmStream(fileName);
            
            // first make certain we are dealing with PCM, then convert to the desired format:
            WaveStream pcmStream = WaveFormatConversionStream.CreatePcmStream(wfr);

            WaveFormat f = new WaveFormat(rate, bits, channels);
            
            // When the decoded PCM already matches the requested format, it is read directly
            // without a conversion stage.
            if (!f.Equals(pcmStream.WaveFormat))
            {
                // Stream format is different from the format the composer/player expects
                // So we must convert the stream to the expected format.

                reader = new PcmConversionStream(f,pcmStream);
            }
            else
            {
                reader = pcmStream ;  //take the PCM stream
            }

        }

        private void Close()
        {
            this.reader.Close();
            this.reader = null;
        }

        /// <summary>
        /// Exceptions from opening or decoding the file propagate out of the constructor.
        /// </summary>
        private void LoadFileInfo(string fn)
        {
            WaveStream wfr = new Mp3PcmStream(fn);
        

            //first make certain we are dealing with PCM

            WaveStream pcmStream = WaveFormatConversionStream.CreatePcmStream(wfr);

            totalTime = pcmStream.TotalTime;
            format = pcmStream.WaveFormat;
            pcmStream.Close();
            wfr.Close();
        }

    }
}
