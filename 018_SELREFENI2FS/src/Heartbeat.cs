/*
 * Handles a "heartbeat" job that carries a host time string. The job compares that time, converted
 * to local time, with the machine clock. If they differ by more than the configured drift
 * threshold, it sets the local clock to the host time through SETools.SetLocalTime. In either case
 * it then converts the same string to seconds since 1970 and, when TSII boards are enabled and an
 * option holds a board, sends that value with the current DST flag to the board. Any exception is
 * logged and not rethrown.
 */
using System;
using System.Linq;
using SELREFEN.Util.Logging;
using SELREFEN.Util.JobProcessor;
using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
using System.Runtime.InteropServices;
using SELREFEN.SE.Util;
using Microsoft.FSharp.Core;
using System.Globalization;
using SELREFEN.I2.Util;
using SELREFEN.I2.JobFactory;
using SELREFEN.I2.Common;

namespace SELREFEN.I2.FS
{
  public static partial class Heartbeat
  {
    static void adjustTime<T>(DateTime hostDt, T locDt)
    {
      SETools.LOCALTIME time = new SETools.LOCALTIME();
      time.wYear = Convert.ToInt16(hostDt.Year);
      time.wMonth = Convert.ToInt16(hostDt.Month);
      time.wDay = Convert.ToInt16(hostDt.Day);
      time.wHour = Convert.ToInt16(hostDt.Hour);
      time.wMinute = Convert.ToInt16(hostDt.Minute);
      time.wSecond = Convert.ToInt16(hostDt.Second);
      time.wMilliseconds = Convert.ToInt16(hostDt.Millisecond);
      // On failure, GetLastWin32Error gives the OS error code and the clock is left as it was.
      if (!SETools.SetLocalTime(ref time))
      {
        Log.Error("Failed to set Heartbeat Time with error: {0}", Marshal.GetLastWin32Error());
        return;
      }
      else
      {
        Log.Info("Adjusted time to {0} from {1}", time.ToString(), locDt);
      }
    }

    public static FSharpChoice<Tuple<DateTime, DateTime>, Tuple<DateTime, DateTime>> needTimeAdjustment(string time)
    {
      // Clears cached zone and culture data so DateTime.Now and ToLocalTime reflect zone changes
      // made while the process runs.
      TimeZoneInfo.ClearCachedData();
      CultureInfo.CurrentCulture.ClearCachedData(); 
      DateTime now = DateTime.Now;

      DateTime localHostTime;
      DateTime hostTime = DateTime.Parse(time);
      localHostTime = hostTime.ToLocalTime();
      Tuple<DateTime, DateTime> p = orderDesc(localHostTime, now);
      hostTime = p.Item2;
      DateTime later = p.Item1;
      TimeSpan diff = later.Subtract(hostTime);
      // The threshold is read as milliseconds; for example, 2000 gives a two-second tolerance.
      TimeSpan offset = new TimeSpan(0, 0, 0, 0, SELREFEN.I2.Util.Config.TimeDriftThreshhold);
      // CompareTo returns 1 only when diff is strictly greater, so a gap exactly equal to the
      // threshold takes the no-adjustment branch.
      if (diff.CompareTo(offset) == 1)
      {
        // Both cases carry the same pair of (host time as local, machine now); only the case tells
        // the caller whether to adjust.
        return FSharpChoice<Tuple<DateTime, DateTime>, Tuple<DateTime, DateTime>>.NewChoice1Of2(Tuple.Create(localHostTime, now));
      }

      return FSharpChoice<Tuple<DateTime, DateTime>, Tuple<DateTime, DateTime>>.NewChoice2Of2(Tuple.Create(localHostTime, now));
    }

    static void updateDecoderTime(string time)
    {
      DateTime dt = DateTime.Parse(time);
      var now = DateTime.Now;
      var isDst = now.IsDaylightSavingTime();

      DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
      TimeSpan dif = dt - jan1st1970;

      // The cast drops fractional seconds; for example, 00:01:30.9 on 1970-01-01 gives 90.
      uint secondsSinceEpoch = (uint)dif.TotalSeconds;
      
      if (SELREFEN.I2.Util.Config.UseTsiiBoard)
      {
        // Iterate calls the lambda only when the option holds a board.
        OptionModule.Iterate<BoardInstance>(
          FSharpFunc<BoardInstance, Unit>.FromConverter(b =>
          {
            b.TsiiBoard.UpdateTime(secondsSinceEpoch, isDst);
            // Null stands for the F# unit result.
            return null;
          }),
          JobCommon.toOption<BoardInstance>(BoardInstance.Instance));
      }
    }

    [JobFactory("heartbeat", JobQueue.Burst)]
    [JobFactorySummary("Heartbeat", "Will run Heartbeat command based on params supplied.")]
    [JobFactorySecurity(JobSecurityLevel.Admin)]
    public static void heartbeatJob(JobContext context,
                                   [JobFuncParameter("Host Time.", "")]string time)
    {
      try
      {
        var choice = needTimeAdjustment(time);
        if (choice is FSharpChoice<Tuple<DateTime, DateTime>, Tuple<DateTime, DateTime>>.Choice1Of2)
        {
          var item = (choice as FSharpChoice<Tuple<DateTime, DateTime>, Tuple<DateTime, DateTime>>.Choice1Of2).Item;
          adjustTime(item.Item1, item.Item2);
        }
        else
        {
          Log.Info("No time adjustment needed");
        }
        
        // Runs after either branch, using the original host string rather than the adjusted clock.
        updateDecoderTime(time);
      }
      catch (Exception e)
      {
        Log.Error(e.ToString());
      }
    }
  }
}
