/*
 * Turns text into a wave clip: the text is optionally rewritten by configured rules, synthesized
 * to a temporary speech file, then joined after an optional beep into a second file whose path and
 * total time are returned. The finally block deletes the intermediate speech file whether this
 * succeeds or fails, and any exception is logged and gives None.
 */
using System;
using System.IO;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Util;
using SELREFEN.SE.Audio;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using TextToSpeechInterface;

public static partial class TextToSpeechJobs
{
  /// <summary>
  /// Speaks text with I2AppConfig's TextToSpeechVoice (voice, rate, volume) into a wave file under
  /// VolatileRoot/TextToSpeech, after the TextToSpeechConfig rules when applyRules and after the beep
  /// (TextToSpeechVoice's beep, under GalvavikAudioRoot) when beep. Failures are logged and give
  /// None.
  /// </summary>
  public static FSharpOption<TextToSpeechInfo> TextToSpeech(string text, bool applyRules, bool beep)
  {
    // Declared outside the try so that finally can delete it; null means no speech file name was
    // made yet.
    string speechFile = null;
    try
    {
      if (string.IsNullOrWhiteSpace(text))
        throw new ArgumentException("no text to speak");
      TextToSpeechConfig config = TextToSpeechConfig.GetConfiguration();
      // A missing configuration skips the rules rather than failing.
      if (applyRules && config != null)
        text = config.ApplyRules(text);

      string folder = Path.Combine(Config.VolatileRoot, "TextToSpeech");
      speechFile = Toolbox.GetTempFileName(folder, "speech", ".wav");
      using (Synthesizer synthesizer = new Synthesizer())
      {
        TextToSpeechResult result = synthesizer.SpeakToFile(text, speechFile, Config.TextToSpeechVoice, Config.TextToSpeechRate, Config.TextToSpeechVolume);
        // A failed synthesis becomes an exception so that the catch logs its message.
        if (!result.Success)
          throw new Exception(result.LogMessage);
      }

      AudioComposer composer = new AudioComposer();
      if (beep)
        composer.AddClip(Toolbox.GetFilePath(Path.Combine(Config.GalvavikAudioRoot, Config.TextToSpeechBeep)));
      composer.AddClip(speechFile);
      // A second file is needed because the speech file is only an input to the composer and is
      // deleted afterwards.
      string fileName = Path.GetFullPath(Toolbox.GetTempFileName(folder, "tts", ".wav"));
      composer.Produce(new WaveWriter(fileName));
      return FSharpOption<TextToSpeechInfo>.Some(new TextToSpeechInfo(fileName, composer.TotalTime));
    }
    catch (Exception e)
    {
      Log.Error("Text to speech of '{0}' failed: {1}", text, e.Message);
      // A null FSharpOption is how F# represents None.
      return null;
    }
    finally
    {
      // This also runs after the return in the try, so only the composed file is left.
      if (speechFile != null)
        File.Delete(speechFile);
    }
  }
}
