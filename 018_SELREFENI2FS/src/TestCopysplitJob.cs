/*
 * Queues one or more files on the T2 data pump, then sets up the input switch for copysplit
 * playback with the given start, duration and playlist values. Every file is queued, each repeated
 * the requested number of times, before SetupInputSwitch is called.
 */
namespace SELREFEN.I2.FS
{
  using System.IO;
  using System;
  using System.Linq;
  using SELREFEN.I2.JobFactory;
  using SELREFEN.I2.Util;
  using SELREFEN.Util.JobProcessor;
  using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
  using Microsoft.FSharp.Control;
  using SELREFEN.I2.WCF;
  using Microsoft.FSharp.Core;

  public static class TestCopysplitJob
  {
    [JobFactory("testCopysplit", JobQueue.T2)]
    [JobFactorySummary(
      "Test Copysplit",
      "Send a copysplit file to the T2 offline decoder.",
      JobCategory.Diagnostic)]
    [JobFactorySecurity(JobSecurityLevel.Public)]
    public static void testCopySplit(JobContext context,
        [JobFuncParameter("File or list of files separated by | character to enqueue into the board.", "")] string file,
        [JobFuncParameter("Copysplit start time.", "")] string startTime,
        [JobFuncParameter("Copysplit start frame.", 0)] int startFrame,
        [JobFuncParameter("Copysplit play duration seconds.", 0)] int durationSeconds,
        [JobFuncParameter("Copysplit play duration frames.", 0)] int durationFrames,
        [JobFuncParameter("Copysplit playlist id.", 0)] string playlistId,
        [JobFuncParameter("Number of times to loop playback.", 1)] int repeat)
    {
      DataPumpInterface dpi = new DataPumpInterface();
      IDataPump dp = dpi.GetDataPump(context);
      // Splits on '|', drops zero-length pieces and trims the rest, so "a.dat| b.dat||" yields
      // a.dat and b.dat.
      var files = (from f in file.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) select f.Trim()).ToArray<string>();
      foreach (var f in files)
        for (int i = 1; i <= repeat; dp.EnqueueFile(f, UInt64.Parse(playlistId)), i++) ;

      dpi.SetupInputSwitch(context,
          startTime,
          startFrame,
          durationSeconds,
          durationFrames,
          playlistId,
          -1,
          -1);
    }

  }
}
