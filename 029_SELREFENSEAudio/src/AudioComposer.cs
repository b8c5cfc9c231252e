/*
 * Builds one audio output by joining sources in the order they were added: clips from files, found
 * through the factory, and silent pauses. Produce opens the writer and reads each source in blocks
 * into one shared buffer, asking for the writer's sample rate, bit depth and channel count. Each
 * block goes to the writer until the source reports end of data, and the writer is closed even if
 * a read or write throws. TotalTime and MaxChannels are recomputed from the current list on every
 * access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NAudio;
using NAudio.Wave;

namespace SELREFEN.SE.Audio
{
    public class AudioComposer
    {
        /// <summary>
        /// Largest byte count requested from a source per ReadData call, 15360 bytes; the same
        /// buffer is reused for every block.
        /// </summary>
        const int maxDataBlock = 1024 * 15; //bytes



        private List<IAudioSource> sources;
        private AudioSourceFactory factory;

     
        public AudioComposer()
        {
            this.sources = new List<IAudioSource>();
            this.factory = new AudioSourceFactory();
        }

        public TimeSpan TotalTime
        {
            get
            {
                return GetTotalTime();
            }
        }

        public int MaxChannels
        {
            get
            {
                return GetMaxChannels();
            }
        }

        public void Clear()
        {
            this.sources.Clear();
        }
        /// <summary>
        /// Throws FormatException when no registered factory accepts the file; other exceptions
        /// from the factories' checks reach the caller unchanged.
        /// </summary>
        public void AddClip(string fileName)
        {

            IAudioSource s = factory.GetSourceInstance(fileName);

            if (s != null)
            {
                this.AddClip(s); 
            }
            else
            {
                throw new FormatException("File type not supported or recognized: " + fileName);
            }
        }

        /// <summary>
        /// The pause has no format yet, so it reports 0 channels to MaxChannels until Produce reads
        /// it.
        /// </summary>
        public void AddPause(int msec)
        {
            this.sources.Add(new PauseSource(msec));
        }

        /// <summary>
        /// The format given here only shapes what the pause reports before Produce, because
        /// PauseSource.ReadData replaces it with the writer's format.
        /// </summary>
        public void AddPause(int msecs, NAudio.Wave.WaveFormat format)
        {
            PauseSource p = new PauseSource(msecs);
            p.Format = format;
            this.sources.Add(p);
        }

        public void Produce(IAudioWriter writer)
        {

            byte[] buffer = new byte[maxDataBlock];
            int c = 0;
            int read = 0; // count of bytes read from a source

            try
            {
                writer.Open();

                bool eof;

                foreach (IAudioSource s in this.sources)
                {
                    // ReadData sets eof through the ref argument, so it must start false for each
                    // new source.
                    eof = false;
                    do
                    {
                        // Every source converts to the writer's format, so all blocks share one
                        // format; a block shorter than maxDataBlock ends that source.
                        read = s.ReadData(buffer, maxDataBlock, writer.Format.SampleRate, writer.Format.BitsPerSample, writer.Format.Channels, ref eof);

                        writer.WriteData(buffer, read);

                        c += read;
                    }
                    while (!eof);
                }
            }
            finally
            {
                // Runs on success and on failure, so the writer finalizes and releases its output
                // either way.
                writer.Close();
            }

        }

        /// <summary>
        /// Add one progessive clip of the composition
        /// </summary>
        /// <param name="source"></param>
        private void AddClip(IAudioSource source)
        {
            this.sources.Add(source);
        }

        /// <summary>
        /// An empty list gives zero; for example, a 2 s clip followed by a 500 ms pause gives 2.5
        /// s.
        /// </summary>
        private TimeSpan GetTotalTime()
        {
            TimeSpan tt = new TimeSpan(0, 0, 0);

            foreach (IAudioSource s in this.sources)
            {
                tt = tt + s.TotalTime;
            }

            return tt;
        }

        /// <summary>
        /// An empty list gives 0, and a pause without a format counts as 0 channels.
        /// </summary>
        private int GetMaxChannels()
        {
            int c = 0;
            foreach (IAudioSource s in this.sources)
            {
                c = s.Channels > c ? s.Channels : c;
            }

            return c;
        }

        

    }
}
