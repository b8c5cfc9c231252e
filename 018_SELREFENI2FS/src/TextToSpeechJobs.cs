/*
 * Registers a public DCP-queue audio job that turns text into a spoken-word audio file through
 * TextToSpeech. It reports the file name and the audio length in seconds, or a fixed message when
 * no file is produced.
 */
using System;
using Microsoft.FSharp.Core;
using SELREFEN.I2.Bulletin;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.PlaylistManagement;
using SELREFEN.I2.Util;
using SELREFEN.SE.Audio;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

#region Files for verifying Text-To-Speech against the Soundscan Client (SELREFEN.SE.Audio)
public static partial class TextToSpeechJobs
{
  [JobFactory("testTextToSpeechJob", JobQueue.DCP)]
  [JobFactorySummary("Test Text-To-Speech", "Translate text to spoken-word audio file.", JobCategory.Audio)]
  [JobFactorySecurity(JobSecurityLevel.Public)]
  public static string testTextToSpeech(JobContext context,
      [JobFuncParameter("Text", false)] string text,
      [JobFuncParameter("Beep", false, false)] bool beep,
      [JobFuncParameter("ApplyRules", true, false)] bool applyRules)
  {
    // The arguments are passed in the order text, applyRules, beep, which is not the job's
    // parameter order.
    FSharpOption<TextToSpeechInfo> tts = TextToSpeech(text, applyRules, beep);
    // F# represents None as null, so a null option means no audio file was produced.
    if( tts != null )
    {
      TextToSpeechInfo result = tts.Value;
      var returnMessage =
        result.Filename +
        Environment.NewLine +
        (result.Duration.TotalSeconds).ToString() +
        " seconds";
      return returnMessage;
    }
    return "No TTS file produced";
  }

}
#endregion
