/*
 * Tries the WAV factory, then the MP3 factory, and returns the source from the first whose
 * IsSupported accepts the name, or null if none does.
 */
namespace SELREFEN.SE.Audio
{
    class AudioSourceFactory:ISourceFactory
    {

         private ISourceFactory[] factories;

      
        public AudioSourceFactory()
        {
            this.factories = new ISourceFactory[2];
            this.factories[0] = new WaveSourceFactory();
            this.factories[1] = new Mp3SourceFactory();
        }

        public IAudioSource GetSourceInstance(string fn)
        {
            
           foreach(ISourceFactory sf in factories)
           {
               if (sf.IsSupported(fn))
                   return sf.GetSourceInstance(fn);
           }

           return null;
        }

        /// <summary>
        /// Returns false for any name; recognition happens through the wrapped factories.
        /// </summary>
        public bool IsSupported(string fn)
        {
            return false;
        }
    }
}
