/*
 * Speaks a short phrase into a WAV file and checks the file's header and size. It then repeats the
 * call with one argument changed and expects a failed result whose log message names the failing
 * step. The finally block deletes the file even when an assertion fails.
 */
using System;
using System.IO;
using TextToSpeechInterface;
using Xunit;

namespace SELREFEN.Tests.Tools
{
    public class SynthesizerTests
    {
        [Fact]
        public void SpeakToFileWritesWaveFileAndReportsFailedStep()
        {
            string file = Path.Combine(Path.GetTempPath(), "tts-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                using (var synthesizer = new Synthesizer())
                {
                    // Only the fourth argument changes between the two calls: -2 succeeds, while
                    // 11 below fails at the step logged as Error_SetRate.
                    TextToSpeechResult result = synthesizer.SpeakToFile("Sunny and 75", file, "", -2, 100);
                    // The log message is the assertion text, so a failure shows why the
                    // synthesizer stopped.
                    Assert.True(result.Success, result.LogMessage);
                    byte[] wave = File.ReadAllBytes(file);
                    // A RIFF file starts with "RIFF" at byte 0 and has its form type "WAVE" at
                    // byte 8; bytes 4 to 7 hold the chunk size.
                    Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
                    Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wave, 8, 4));
                    // 22050 samples of 2 bytes a second: more than half a second of speech.
                    Assert.True(wave.Length > 22050, "wave of " + wave.Length + " bytes");

                    result = synthesizer.SpeakToFile("Sunny and 75", file, "", 11, 100);
                    Assert.False(result.Success);
                    Assert.StartsWith("Error_SetRate", result.LogMessage);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
