using System;
using System.IO;
using NAudio.Wave;

namespace SELREFEN.SE.Audio
{
    class Mp3SourceFactory: ISourceFactory
    {
       
        #region ISourceFactory Members

        /// <returns>null if the file is an invalid format.</returns>
        public IAudioSource GetSourceInstance(string fn)
        {
            // Only FormatException is turned into null. Any other error propagates to the caller.
            try
            {
                return new Mp3Source(fn);
            }
            catch (FormatException)
            {
                return null;
            }
        }


        /// <summary>
        /// A very simple, but functional implementation that just checks for a standard mp3 header
        /// </summary>
        public bool IsSupported(string fn)
        {
            // A missing file gives false.
            bool result = false;

            if (File.Exists(fn))
            {
                FileStream fs = new FileStream(fn, FileMode.Open, FileAccess.Read);

                try
                {
                    // Read mp3 magic number for ID3 Tag
                    result = Id3v2Tag.ReadTag(fs) != null;
                    // If there is no ID3v2 tag, the check falls back to finding an MPEG frame
                    // header. None found means the file is treated as not MP3.
                    if (!result)
                    {
                        //Try to create one frame
                        Mp3Frame f = Mp3Frame.LoadFromStream(fs);
                        result = f != null;
                    }
                }
                catch (FormatException)
                {
                    // If a mp3 frame file was not found, then this is probably not an MP3.

                }

                fs.Close();
            }
        
            return result;
        }

        #endregion
    }
}
