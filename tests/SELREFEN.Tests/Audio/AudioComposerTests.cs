/*
 * Checks AudioComposer end to end: Tone writes 440 Hz sine waves of chosen rate, channel count and
 * length, these and a shipped MP3 are joined with a pause, the result goes through WaveWriter, and
 * the file read back is checked for format, length and the pitch and level of each part. Samples,
 * Rms and ZeroCrossings measure channel 5 of a 48 kHz 6 channel provider and are also used by
 * TextToSpeechJobTests. Every temporary file is deleted in the finally block.
 */
using System;
using System.IO;
using NAudio.Wave;
using SELREFEN.SE.Audio;
using Xunit;

namespace SELREFEN.Tests.Audio
{
    public class AudioComposerTests
    {
        /// <summary>
        /// Resolved from the test binary's folder two levels up, back into the source tree, so it
        /// depends on where the build puts the binaries.
        /// </summary>
        internal static readonly string Mp3 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "tests", "SELREFEN.Tests", "Audio", "Tone.mp3"));

        /// <summary>
        /// Each frame holds the same sample in every channel at amplitude 0.3; the file has a
        /// unique temp name and the caller deletes it.
        /// </summary>
        private static string Tone(int rate, int channels, double seconds)
        {
            string file = Path.Combine(Path.GetTempPath(), "tone-" + Guid.NewGuid().ToString("N") + ".wav");
            using (var writer = new WaveFileWriter(file, new WaveFormat(rate, 16, channels)))
            {
                // For example 22050 * 0.5 gives 11025 frames, each written once per channel.
                for (int i = 0; i < (int)(rate * seconds); i++)
                    for (int c = 0; c < channels; c++)
                        writer.WriteSample((float)(0.3 * Math.Sin(2 * Math.PI * 440 * i / rate)));
            }
            return file;
        }

        /// <summary>
        /// Samples of channel 5 between from and to seconds of a 48 kHz 6 channel file.
        /// </summary>
        internal static float[] Samples(ISampleProvider samples, double from, double to)
        {
            // Holds interleaved frames, so 0.1 to 0.4 s gives 14400 frames and 86400 floats.
            var frames = new float[(int)((to - from) * 48000) * 6];
            // The skip is read from wherever the previous read stopped, so from and to count from
            // there and not from the file's start.
            var skip = new float[(int)(from * 48000) * 6];
            if (skip.Length > 0) samples.Read(skip, 0, skip.Length);
            samples.Read(frames, 0, frames.Length);
            var channel = new float[frames.Length / 6];
            for (int i = 0; i < channel.Length; i++) channel[i] = frames[i * 6 + 5];
            return channel;
        }

        /// <summary>
        /// A sine of amplitude 0.3 gives 0.3 / √2 ≈ 0.212; an empty array gives NaN.
        /// </summary>
        internal static double Rms(float[] s)
        {
            double sum = 0;
            foreach (float x in s) sum += x * x;
            return Math.Sqrt(sum / s.Length);
        }

        /// <summary>
        /// Counts sign changes, with zero counted as positive; a 440 Hz tone crosses 880 times a
        /// second.
        /// </summary>
        internal static int ZeroCrossings(float[] s)
        {
            int n = 0;
            for (int i = 1; i < s.Length; i++) if ((s[i - 1] < 0) != (s[i] < 0)) n++;
            return n;
        }

        [Fact]
        public void ClipsAndPausesAreJoinedInTheWritersFormatAndTimed()
        {
            // Only mono is never added successfully; it exists to be rejected.
            string first = Tone(22050, 2, 0.5), stereo = Tone(44100, 2, 0.25), mono = Tone(22050, 1, 0.1);
            string output = Path.Combine(Path.GetTempPath(), "composed-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                var mp3Only = new AudioComposer();
                mp3Only.AddClip(Mp3);
                Assert.InRange(mp3Only.TotalTime.TotalSeconds, 0.4, 0.55);

                var composer = new AudioComposer();
                composer.AddClip(first);
                composer.AddPause(300);
                composer.AddClip(stereo);
                composer.AddClip(Mp3);
                // 0.5 s + 0.3 s pause + 0.25 s = 1.05 s, plus the MP3's own length.
                Assert.Equal(TimeSpan.FromSeconds(1.05) + mp3Only.TotalTime, composer.TotalTime);
                Assert.Equal(2, composer.MaxChannels);

                composer.Produce(new WaveWriter(output));
                using (var reader = new WaveFileReader(output))
                {
                    Assert.Equal(new WaveFormat(48000, 16, 6), reader.WaveFormat);
                    Assert.InRange((reader.TotalTime - composer.TotalTime).TotalMilliseconds, -10, 10);
                    // Read on from where the last read stopped. The first clip (0 - 0.5 s), resampled
                    // and spread to all 6 channels, keeps its 440 Hz and its level.
                    ISampleProvider samples = reader.ToSampleProvider();
                    float[] clip = Samples(samples, 0.1, 0.4);
                    // 0.3 s of 440 Hz gives about 264 crossings.
                    Assert.InRange(ZeroCrossings(clip), 259, 269);
                    Assert.InRange(Rms(clip), 0.2, 0.225);
                    // 0.55 - 0.75 s: the pause; 0.85 - 0.95 s: the stereo clip; 1.1 - 1.3 s: the MP3.
                    Assert.Equal(0, Rms(Samples(samples, 0.15, 0.35)));
                    // From 0.85 to 0.95 s: 0.1 s of 440 Hz gives about 88 crossings.
                    Assert.InRange(ZeroCrossings(Samples(samples, 0.1, 0.2)), 86, 90);
                    Assert.InRange(Rms(Samples(samples, 0.15, 0.35)), 0.25, 0.4);
                }

                Assert.Throws<FormatException>(() => composer.AddClip(Path.Combine(SELREFEN.Tests.I2.InstallTree.Shipped, "Config", "I2AppConfig.xml")));
                Assert.Throws<FormatException>(() => composer.AddClip(mono));   // a wave of 2 or 6 channels only
            }
            finally
            {
                File.Delete(first);
                File.Delete(mono);
                File.Delete(stereo);
                File.Delete(output);
            }
        }
    }
}
