using NAudio.Wave;
using NLayer;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// An MP3 file decoded to 16 bit PCM by NLayer's managed decoder, in place of Mp3FileReader,
    /// whose ACM decoder exists only on Windows.
    /// </summary>
    class Mp3PcmStream : WaveStream
    {
        private MpegFile file;
        private WaveFormat format;

        public Mp3PcmStream(string fileName)
        {
            file = new MpegFile(fileName);
            format = new WaveFormat(file.SampleRate, 16, file.Channels);
        }

        public override WaveFormat WaveFormat
        {
            get { return format; }
        }

        /// <summary>
        /// NLayer counts the bytes of its 32 bit float samples.
        /// </summary>
        public override long Length
        {
            get { return file.Length / 2; }
        }

        public override long Position
        {
            get { return file.Position / 2; }
            set { file.Position = value * 2; }
        }

        /// <summary>
        /// NLayer takes the count in float bytes too and writes half as many.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return file.ReadSamplesInt16(buffer, offset, count * 2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                file.Dispose();
            base.Dispose(disposing);
        }
    }
}
