/*
 * A sink that is opened once, takes blocks of bytes in Format through WriteData, then is closed.
 */
namespace SELREFEN.SE.Audio
{
    public interface IAudioWriter
    {
        string FileName { get; }
        int SampleRate { get; }
        int BitsPerSample { get; }
        int Channels { get;}

        NAudio.Wave.WaveFormat Format { get; set; }

        void Open();
        void WriteData(byte[] data, int count);        
        void Close();

    }
}
