using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// Converts a PCM or IEEE float stream to the PCM format asked for (16 or 24 bit) with NAudio's
    /// managed sample providers, in place of WaveFormatConversionStream, whose ACM codecs exist only
    /// on Windows. Fewer channels keep the first ones; more repeat them.
    /// </summary>
    class PcmConversionStream : WaveStream
    {
        private WaveStream source;
        private IWaveProvider output;
        private WaveFormat format;
        private long position;

        public PcmConversionStream(WaveFormat format, WaveStream source)
        {
            this.format = format;
            this.source = source;

            ISampleProvider samples = source.ToSampleProvider();
            if (samples.WaveFormat.Channels != format.Channels)
                samples = new MultiplexingSampleProvider(new ISampleProvider[] { samples }, format.Channels);
            if (samples.WaveFormat.SampleRate != format.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
            output = format.BitsPerSample == 24 ? (IWaveProvider)new SampleToWaveProvider24(samples) : new SampleToWaveProvider16(samples);
        }

        public override WaveFormat WaveFormat
        {
            get { return format; }
        }

        public override long Length
        {
            get { return source.Length / source.WaveFormat.BlockAlign * format.SampleRate / source.WaveFormat.SampleRate * format.BlockAlign; }
        }

        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Fills the whole buffer unless the source ends.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = output.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            position += total;
            return total;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                source.Dispose();
            base.Dispose(disposing);
        }
    }
}
