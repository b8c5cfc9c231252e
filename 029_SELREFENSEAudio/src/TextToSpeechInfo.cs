using System;

namespace SELREFEN.SE.Audio
{
    /// <summary>
    /// A clip spoken from text: its wave file and how long it plays.
    /// </summary>
    public class TextToSpeechInfo
    {
        public TextToSpeechInfo(string filename, TimeSpan duration)
        {
            Filename = filename;
            Duration = duration;
        }

        public string Filename { get; private set; }

        public TimeSpan Duration { get; private set; }
    }
}
