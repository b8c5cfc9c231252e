/*
 * Produces a fixed length of silence as zero bytes in whatever format ReadData requests. The total
 * byte length is computed from the duration and the requested format on every call. offset counts
 * the bytes already handed out, and once it reaches the total, reads return 0 with eof set. offset
 * is only ever increased, so an instance yields its silence once.
 */
using System;

namespace SELREFEN.SE.Audio
{
    class PauseSource:IAudioSource
    {

        #region IAudioSource Members
        private NAudio.Wave.WaveFormat format;
        private TimeSpan totalTime;
        private int offset;
        

        public PauseSource(int msec)
        {
            // TimeSpan arguments are days, hours, minutes, seconds and milliseconds, so msec sets
            // the whole length.
            this.totalTime = new TimeSpan(0, 0, 0, 0, msec);
            this.offset = 0;
        }

        public TimeSpan TotalTime
        {
            get { return this.totalTime; }
        }

        public string FileName
        {
            get { return "PAUSE"; }
        }

        public int SampleRate
        {
            get { return format == null ? 0: format.SampleRate; }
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
            set
            {
                // Only the first non-null value is kept through this setter, but ReadData replaces
                // the format unconditionally.
                if(this.format == null)
                    this.format = value;
            }
        }

        public int ReadData(byte[] buffer, int count, int rate, int bits, int channels, ref bool eof)
        {
            //target format
            this.format = new NAudio.Wave.WaveFormat(rate, bits, channels);

            // For example, 48000 Hz, 16 bits and 6 channels give 16*48000*6/8 = 576000 bytes per
            // second.
            int bytesPerSecond =  this.format.BitsPerSample * this.format.SampleRate * this.format.Channels / 8;

            //Total byte count
            int x = (int)((long)bytesPerSecond * (int)this.totalTime.TotalMilliseconds / 1000);

            int countToRead = 0;

            eof = offset >= x;

            if (!eof)
            {
                // Trims the last block to the remainder; after 18 full 15360-byte blocks (276480
                // bytes) of 288000, 11520 bytes remain and eof is set.
                if ((this.offset + count) > x)
                {
                    countToRead = x - this.offset;
                    eof = true;
                }
                else
                {
                    countToRead = count;
                }
                //FILL the byte buffer! with zeros:
                Array.Copy(new byte[countToRead], buffer, countToRead);

                this.offset+=countToRead;
            }

            return countToRead;
        }

        #endregion
    }
}
