// Stand-in for SAPI's SpeechLib, the OS speech service that TextToSpeechInterface calls: only the
// members it uses. The voices are espeak-ng's, and Speak hands the text to espeak-ng, which writes
// 22 kHz 16 bit mono; NAudio turns that into the stream's format (22 kHz 16 bit, its channels).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SpeechLib
{
    public enum SpeechAudioFormatType { SAFT22kHz16BitStereo = 23 }

    public enum SpeechStreamFileMode { SSFMOpenForRead = 0, SSFMCreateForWrite = 3 }

    public enum SpeechVoiceSpeakFlags { SVSFDefault = 0 }

    public class SpObjectToken
    {
        internal string Language;
        private readonly string description;

        internal SpObjectToken(string language, string description)
        {
            Language = language;
            this.description = description;
        }

        public string GetDescription(int Locale = 0)
        {
            return description;
        }
    }

    public class ISpeechObjectTokens
    {
        private readonly List<SpObjectToken> tokens;

        internal ISpeechObjectTokens(List<SpObjectToken> tokens)
        {
            this.tokens = tokens;
        }

        public int Count
        {
            get { return tokens.Count; }
        }

        public SpObjectToken Item(int Index)
        {
            return tokens[Index];
        }
    }

    public class SpAudioFormat
    {
        public SpeechAudioFormatType Type { get; set; }
    }

    public class SpFileStream
    {
        internal string FileName;

        public SpAudioFormat Format { get; set; }

        public void Open(string FileName, SpeechStreamFileMode FileMode, bool DoEvents)
        {
            // The FileMode argument is ignored. Open always creates an empty file, emptying any
            // file already there, and only keeps its name. SAPI's SSFMOpenForRead opens an
            // existing file for reading instead. Close is empty here because this file is already
            // closed and Speak writes it whole.
            File.Create(FileName).Dispose();
            this.FileName = FileName;
        }

        public void Close()
        {
        }
    }

    public class SpVoice
    {
        private int rate;
        private int volume = 100;

        /// <summary>
        /// Voice stays null until it is set, and Speak then leaves the choice to espeak-ng's
        /// default voice. SAPI's SpVoice starts out holding the system's default voice token.
        /// </summary>
        public SpObjectToken Voice { get; set; }

        public SpFileStream AudioOutputStream { get; set; }

        /// <summary>SAPI's rate, -10 (a third of normal speed) to 10 (three times normal).</summary>
        public int Rate
        {
            get { return rate; }
            set
            {
                if (value < -10 || value > 10) throw new ArgumentOutOfRangeException("Rate");
                rate = value;
            }
        }

        public int Volume
        {
            get { return volume; }
            set
            {
                if (value < 0 || value > 100) throw new ArgumentOutOfRangeException("Volume");
                volume = value;
            }
        }

        /// <summary>espeak-ng's voices: description is the voice name, e.g. "English_(America)".</summary>
        public ISpeechObjectTokens GetVoices(string RequiredAttributes = "", string OptionalAttributes = "")
        {
            // RequiredAttributes and OptionalAttributes are ignored, so every voice that espeak-ng
            // lists comes back. SAPI returns only the voices whose attributes match.
            var tokens = new List<SpObjectToken>();
            string[] lines = RunEspeak("--voices", null).Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 4)
                {
                    tokens.Add(new SpObjectToken(columns[1], columns[3]));
                }
            }
            return new ISpeechObjectTokens(tokens);
        }

        public int Speak(string Text, SpeechVoiceSpeakFlags Flags = SpeechVoiceSpeakFlags.SVSFDefault)
        {
            if (AudioOutputStream == null || AudioOutputStream.FileName == null)
                throw new InvalidOperationException("No output stream");
            int wordsPerMinute = (int)(175 * Math.Pow(3, rate / 10.0));
            string arguments = string.Format("-s {0} -a {1} -w \"{2}\"", wordsPerMinute, volume, AudioOutputStream.FileName);
            if (Voice != null)
                arguments = "-v " + Voice.Language + " " + arguments;
            RunEspeak(arguments, Text);
            int channels = AudioOutputStream.Format == null ? 1 : 1 + ((int)AudioOutputStream.Format.Type & 1);
            string speech = AudioOutputStream.FileName + ".mono";
            File.Move(AudioOutputStream.FileName, speech);
            using (var reader = new WaveFileReader(speech))
                WaveFileWriter.CreateWaveFile16(AudioOutputStream.FileName, new MultiplexingSampleProvider(new[] { reader.ToSampleProvider() }, channels));
            File.Delete(speech);
            return 1;
        }

        private static string RunEspeak(string arguments, string input)
        {
            var startInfo = new ProcessStartInfo("espeak-ng", arguments + (input == null ? "" : " --stdin"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process espeak = Process.Start(startInfo))
            {
                espeak.StandardInput.Write(input ?? "");
                espeak.StandardInput.Close();
                string output = espeak.StandardOutput.ReadToEnd();
                string error = espeak.StandardError.ReadToEnd();
                espeak.WaitForExit();
                if (espeak.ExitCode != 0)
                    throw new COMException("espeak-ng " + arguments + ": " + error.Trim());
                return output;
            }
        }
    }
}
