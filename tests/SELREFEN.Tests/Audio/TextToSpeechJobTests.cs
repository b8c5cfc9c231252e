/*
 * Runs testTextToSpeechJob through a JobProcessor that loads jobs from SELREFEN.I2FSharpLib.dll by
 * reflection, with a fresh install tree as Toolbox root. The job writes its report to the _OutFile
 * text file: its first line is the wave file, its second the length in seconds. The test checks
 * the wave holds a beep followed by speech, and that empty text yields a fixed message instead of
 * a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using SELREFEN.I2.JobFactory;
using SELREFEN.Tests.I2;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using Xunit;

namespace SELREFEN.Tests.Audio
{
    public class TextToSpeechJobTests
    {
        /// <summary>
        /// Starts a new processor on each call and stops it and deletes the report file in finally,
        /// so a failing job leaves nothing running.
        /// </summary>
        private static string Run(string job, string parameters)
        {
            var paths = new List<string> { Path.Combine(InstallTree.Programs, "SELREFEN.I2FSharpLib.dll") };
            var processor = new JobProcessor("test");
            processor.AddJobFactory(new JobFuncFactoryReflection(paths));
            processor.AddJobQueue(JobQueue.DCP.ToString());
            processor.Start();
            string outFile = Path.GetTempFileName();
            try
            {
                processor.EnqueueJobAndWait(job + "(_OutFile=" + outFile + ", " + parameters + ")");
                return File.ReadAllText(outFile);
            }
            finally
            {
                processor.Stop();
                File.Delete(outFile);
            }
        }

        [Fact]
        public void TestTextToSpeechJobSpeaksAfterTheBeepAndReportsAnEmptyText()
        {
            string root = InstallTree.Make();
            // The root decides where the wave is written; it is reset in finally because Toolbox's
            // root is shared by the whole process.
            Toolbox.SetRoot(root);
            try
            {
                string[] result = Run("testTextToSpeechJob", "Text=Sunny and 75, Beep=true, ApplyRules=true").Split('\n');
                string file = result[0].Trim();
                Assert.StartsWith(Path.Combine(root, "Volatile", "TextToSpeech"), file);
                using (var reader = new WaveFileReader(file))
                {
                    // The reported length must match the file's to 2 decimal places.
                    Assert.Equal(reader.TotalTime.TotalSeconds, double.Parse(result[1].Replace(" seconds", "")), 2);
                    ISampleProvider samples = reader.ToSampleProvider();
                    // The shipped beep: 0.25 s of 1 kHz; then more than half a second of speech.
                    float[] beep = AudioComposerTests.Samples(samples, 0.02, 0.22);
                    // 1 kHz crosses zero 2000 times a second, so 0.2 s gives about 400.
                    Assert.InRange(AudioComposerTests.ZeroCrossings(beep), 395, 405);
                    Assert.InRange(reader.TotalTime.TotalSeconds, 0.8, 3);
                    // Reading on from 0.22 s, the skip of 0.03 s starts this window at 0.25 s,
                    // right after the beep, and it runs to 0.75 s.
                    Assert.True(AudioComposerTests.Rms(AudioComposerTests.Samples(samples, 0.03, 0.53)) > 0.02);
                }
                Assert.Equal("No TTS file produced", Run("testTextToSpeechJob", "Text=, Beep=true"));
            }
            finally
            {
                Toolbox.SetRoot(null);
            }
        }
    }
}
