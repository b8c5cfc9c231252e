/*
 * Carries the outcome of one speech request: a success flag and a readable log message.
 */
namespace TextToSpeechInterface {
    public class TextToSpeechResult {
        public bool Success = false;
        public string LogMessage = null;

        public TextToSpeechResult(bool success, string logMessage) {
            this.Success = success;
            this.LogMessage = logMessage;
        }
    }
}
