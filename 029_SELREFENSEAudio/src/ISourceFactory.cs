/*
 * Tests whether a file name is handled and creates the matching audio source.
 */
namespace SELREFEN.SE.Audio
{
    public interface ISourceFactory
    {
        IAudioSource GetSourceInstance(string fn);
        bool IsSupported(string fn);
    }
}
