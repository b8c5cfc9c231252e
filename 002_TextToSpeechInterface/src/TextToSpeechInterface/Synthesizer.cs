/*
 * Renders text to a wave file through the SAPI COM automation objects. SpeakToFile creates a
 * voice, optionally selects one by its description, sets rate and volume, binds a file stream in a
 * fixed format as the voice's output and speaks. Before each step it stores that step's error code
 * in the status field, so the catch block can report which step threw. Outcomes come back as a
 * TextToSpeechResult instead of as exceptions.
 */
using System;
using SpeechLib;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ExceptionServices;

namespace TextToSpeechInterface {
    public class Synthesizer : IDisposable {
        /// <summary>
        /// The step SpeakToFile is at. A field, not a local: Mono's JIT drops the local's stores
        /// that only the catch block reads.
        /// </summary>
        private SapiInterfaceStatus status;

        public Synthesizer() {
        }

        /// <summary>
        /// Speaks text into fileName as a 22 kHz 16 bit stereo wave file, with the voice whose
        /// description is voice (the default voice when it is empty or not found), rate -10..10 and
        /// volume 0..100. A failure is reported with the SapiInterfaceStatus of the failed step.
        /// </summary>
        public TextToSpeechResult SpeakToFile(string text, string fileName, string voice, int rate, int volume) {
            // Each status assignment below must come just before the step it names; moving one
            // would blame the wrong step in the error message.
            status = SapiInterfaceStatus.Error_CoCreateInstance;
            try {
                SpVoice spVoice = new SpVoice();
                // Starts as Success when no voice is requested, otherwise as
                // Success_UsedDefaultVoice until a voice whose description equals voice is found;
                // the loop condition stops at the first match.
                SapiInterfaceStatus success = string.IsNullOrEmpty(voice) ? SapiInterfaceStatus.Success : SapiInterfaceStatus.Success_UsedDefaultVoice;
                if (!string.IsNullOrEmpty(voice)) {
                    status = SapiInterfaceStatus.Error_EnumVoices;
                    ISpeechObjectTokens voices = spVoice.GetVoices("", "");
                    for (int i = 0; i < voices.Count && success != SapiInterfaceStatus.Success; i++) {
                        status = SapiInterfaceStatus.Error_NextVoice;
                        SpObjectToken token = voices.Item(i);
                        if (token.GetDescription(0) == voice) {
                            status = SapiInterfaceStatus.Error_SetVoice;
                            spVoice.Voice = token;
                            success = SapiInterfaceStatus.Success;
                        }
                    }
                }
                status = SapiInterfaceStatus.Error_SetRate;
                spVoice.Rate = rate;
                status = SapiInterfaceStatus.Error_SetVolume;
                spVoice.Volume = volume;
                status = SapiInterfaceStatus.Error_AssignFormat;
                SpAudioFormat format = new SpAudioFormat();
                format.Type = SpeechAudioFormatType.SAFT22kHz16BitStereo;
                SpFileStream stream = new SpFileStream();
                stream.Format = format;
                status = SapiInterfaceStatus.Error_BindToFile;
                stream.Open(fileName, SpeechStreamFileMode.SSFMCreateForWrite, false);
                status = SapiInterfaceStatus.Error_SetOutput;
                spVoice.AudioOutputStream = stream;
                status = SapiInterfaceStatus.Error_Speak;
                // With the file stream as output and default flags, Speak runs synchronously and
                // writes the audio into the file, so the stream can be closed right after it
                // returns.
                spVoice.Speak(text, SpeechVoiceSpeakFlags.SVSFDefault);
                status = SapiInterfaceStatus.Error_Other;
                stream.Close();
                // Reports success even when the voice was missing, for example an absent voice "X"
                // gives "Success_UsedDefaultVoice: voice 'X' not found".
                return new TextToSpeechResult(true, success == SapiInterfaceStatus.Success ? success.ToString() : success + ": voice '" + voice + "' not found");
            } catch (Exception e) {
                // Prefixes the step name, for example a failed Open gives "Error_BindToFile: "
                // followed by the exception message.
                return new TextToSpeechResult(false, status + ": " + e.Message);
            }
        }

        #region FREE RESOURCES
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if (!disposing) {
                try {
                } finally {
                }
            }
        }

        public void Dispose() {
            // Runs the virtual overload with disposing set to true, then tells the runtime not to
            // finalize this object.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

#region PRIVATE STUFF
        private void Initialize() {
        }

        private void Cleanup() {
        }
#endregion
    }
}
