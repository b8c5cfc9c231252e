using System;
using SpeechLib;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ExceptionServices;

namespace TextToSpeechInterface {
    public class Synthesizer : IDisposable {
        public Synthesizer() {
        }

        #region FREE RESOURCES
        /// <summary>
        /// Lets handlers in this method receive corrupted-state exceptions such as access
        /// violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool h) {
            if (!h) {
                try {
                } finally {
                }
            }
        }

        public void Dispose() {
            this.Dispose(true);
            // Reached only if Dispose(true) did not throw.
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
