/*
 * Has the shape of an MP3 writer, but every constructor, property accessor and method throws a
 * plain Exception, so no instance can be created and nothing is written. The two constructors
 * mirror WaveWriter's pair: a file name alone, or a file name with bit rate, sample rate and
 * channel count. The properties add setters that IAudioWriter does not declare.
 */
using System;
using NAudio;
using NAudio.Wave;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// Not implemented yet!
    /// </summary>
    class Mp3Writer:IAudioWriter
    {
        /// <summary>
        /// Throws at once; fn is not stored.
        /// </summary>
        public Mp3Writer(string fn)
        {
            throw new Exception("Class not implemented yet");
        }

        /// <summary>
        /// Also throws at once; none of the arguments is kept.
        /// </summary>
        public Mp3Writer(string fn, int bitRate, int sampleRate, int channels)
        {
            throw new Exception("Class not implemented yet");
        }

        #region IAudioWriter Members

        public string FileName
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public int SampleRate
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public int BitsPerSample
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public int Channels
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// AudioComposer.Produce reads Format for every block; here both the getter and the setter
        /// throw.
        /// </summary>
        public NAudio.Wave.WaveFormat Format
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Produce calls Close in its finally block, so a writer whose Close throws would replace
        /// any earlier exception.
        /// </summary>
        public void Close()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Open()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Throws for any data and count; no bytes are written.
        /// </summary>
        public void WriteData(byte[] data, int count)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }

    
}
