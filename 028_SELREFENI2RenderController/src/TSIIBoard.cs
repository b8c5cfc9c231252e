using System;
using System.Collections.Generic;
using System.Threading;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController
{
  /// <summary>
  /// Process-wide singleton wrapping the timecode board. It schedules frame-accurate callbacks and
  /// reports render and current time, falling back to the system clock.
  /// </summary>
  class TSIIBoard
  {
    public delegate void Callback();

    #region static instance
    /// <summary>
    /// Created in a static initializer, so the board is opened and the timer thread started on
    /// first use of the class.
    /// </summary>
    static TSIIBoard s_Instance = new TSIIBoard();

    public static TSIIBoard Instance { get { return s_Instance; } }

    #endregion



    SELREFEN.Tsii.Board board;

    //Thread that manages events
    Thread timerThread;

    //Event to notify of changes to the events list
    AutoResetEvent eventNotifications;

    //List of user timer events
    Dictionary<ManualResetEvent, RenderControllerTimer> events;

    private TSIIBoard()
    {
      OpenBoard();

      events = new Dictionary<ManualResetEvent, RenderControllerTimer>();
      eventNotifications = new AutoResetEvent(false);
      timerThread = new Thread(RunTimers);
      // The thread loops forever and is not a background thread, so Shutdown must abort it or it
      // keeps the process alive.
      timerThread.Start(this);
    }

    private static void RunTimers(object parameter)
    {
      TSIIBoard board = (TSIIBoard)parameter;

      while (true)
      {
        // The handle array is rebuilt on every pass, so timers added or removed while waiting only
        // take effect after eventNotifications wakes the wait. WaitAny accepts at most 64 handles,
        // which caps this at 63 scheduled timers.
        int index = WaitHandle.WaitAny(board.WaitHandles);
        //If not 0, then an event was signalled. 0 is for the event list having changed
        if (index > 0)
        {
          List<RenderControllerTimer> firedTimers = new List<RenderControllerTimer>();
          List<ManualResetEvent> firedEvents = new List<ManualResetEvent>();

          //Determine which events were signalled
          lock (board.events)
          {
            foreach (KeyValuePair<ManualResetEvent, RenderControllerTimer> ke in board.events)
            {
              // Several events may be signalled by the time of the check; a zero timeout collects
              // all of them without blocking.
              if (ke.Key.WaitOne(0, false))
              {
                firedTimers.Add(ke.Value);
                firedEvents.Add(ke.Key);
              }
            }

            foreach (ManualResetEvent fe in firedEvents)
            {
              // Removed outside the enumeration because the dictionary cannot change while it is
              // being iterated.
              board.events.Remove(fe);
            }
          }

          //Fire all timers
          foreach (RenderControllerTimer timer in firedTimers)
          {
            if (timer.Event != null)
            {
              Log.Debug("TSIIBoard Fire for timer {0}!", timer.Event.SafeWaitHandle.DangerousGetHandle());

              // Balances the DangerousAddRef taken at scheduling, and only if that add succeeded.
              if (timer.MustReleaseEvent)
              {
                timer.Event.SafeWaitHandle.DangerousRelease();
              }
              timer.Event = null;
            }
            // Fired outside the lock, so a callback can schedule or cancel timers without
            // deadlocking.
            timer.Fire();
          }
        }
      }
    }

    private void OpenBoard()
    {
      // Also called to reopen the board after a query fails, so any previous instance is disposed
      // first.
      if (board != null) board.Dispose();

      try
      {
        board = new SELREFEN.Tsii.Board(default(SELREFEN.Tsii.Permissions));
      }
      catch (Exception e)
      {
        // On failure the board stays null, Valid reports false, and time queries use the system
        // clock.
        Log.Error("{0}", e);
      }

      Log.Info("Board is: {0}", board == null ? "Null" : board.ToString());
    }

    /// <summary>
    /// Get all events to wait for. This will be used to create a single event that
    /// is signalled by any of the individual user events
    /// </summary>
    /// <returns></returns>
    WaitHandle[] WaitHandles
    {
      get
      {
        WaitHandle[] wh;
        int i;

        lock (events)
        {
          // Slot 0 is always the change notification; the timer thread relies on that to tell list
          // changes apart from fired timers.
          wh = new WaitHandle[events.Count + 1];
          i = 0;

          wh[i++] = eventNotifications;
          foreach (WaitHandle w in events.Keys)
          {
            wh[i++] = w;
          }
        }

        return wh;
      }
    }

    /// <summary>
    /// Is the TSIIBoard viable?
    /// </summary>
    public bool Valid
    {
      get { return board != null; }
    }

    /// <summary>
    /// The time at which content becomes
    /// available to video. Internally, 
    /// the controller renders content 2 seconds
    /// in advance of air time.
    /// </summary>
    public DateTimeFrames RenderTime
    {
      get
      {
        DateTimeFrames rt = new DateTimeFrames();
        DateTimeFrames ct_notUsed = new DateTimeFrames();

        QueryTimeCode(ref rt, ref ct_notUsed);

        return rt;
      }
    }

    /// <summary>
    /// The current time in Coordinated Universal Time (UTC)
    /// </summary>
    public DateTimeFrames CurrentTime
    {
      get
      {
        DateTimeFrames notUsed = new DateTimeFrames(), ct = new DateTimeFrames();

        QueryTimeCode(ref notUsed, ref ct);

        return ct;
      }
    }

    /// <summary>
    /// Gets the time by which content is rendered in advance of air
    /// </summary>
    public TimeSpan CurrentPreroll
    {
      get
      {
        DateTimeFrames notUsed = new DateTimeFrames(), ct = new DateTimeFrames();

        QueryTimeCode(ref notUsed, ref ct);

        // Render time minus source time. This is 2 seconds on the system-clock fallback.
        return notUsed.DateTime - ct.DateTime;
      }
    }

    //Schedule the given callback at the given time, accurate
    //to a single frame. The callback at that time will have the right of
    //way in event queue
    public void ScheduleCallback(DateTimeFrames when, RenderControllerTimer c)
    {
      ManualResetEvent theEvent;
      SELREFEN.Tsii.VideoTimeCode tsTime;
      DateTime utcWhen;
      bool addRef;

      lock (events)
      {
        //Sanity check that the time hasn't already passed
        if (when.DateTime <= RenderTime.DateTime)
          throw new ArgumentException(String.Format("The date provided, {0}, has already passed", when));

        theEvent = new ManualResetEvent(false);
        tsTime = new SELREFEN.Tsii.VideoTimeCode();
        utcWhen = when.DateTime.ToUniversalTime();

        tsTime.hour = (byte)utcWhen.Hour;
        tsTime.minute = (byte)utcWhen.Minute;
        tsTime.second = (byte)utcWhen.Second;
        // Only the time of day and frame are sent, so the board cannot tell days apart.
        tsTime.frame = (byte)when.Frames;
        c.Event = theEvent;

        events.Add(theEvent, c);

        addRef = false;
        // Pins the native handle so it stays valid while the board holds it. MustReleaseEvent
        // records whether a release is owed.
        theEvent.SafeWaitHandle.DangerousAddRef(ref addRef);
        c.MustReleaseEvent = addRef;

        Log.Debug("TSIIBoard Schedule timer {0} for {1:D2}:{2:D2}:{3:D2}:{4:D2}",
          theEvent.SafeWaitHandle.DangerousGetHandle(),
          tsTime.hour, tsTime.minute, tsTime.second, tsTime.frame);

        board.SignalAtTimeCode(tsTime, theEvent.SafeWaitHandle.DangerousGetHandle(), SELREFEN.Tsii.TimeSource.RenderTime);

        // Wakes the timer thread so it rebuilds its wait list to include the new event.
        eventNotifications.Set();
      }
    }

    //Cancel a callback scheduled at a given time. If the given
    //callback is *not* scheduled to fire at the given time, weird
    //things will happen, but at least the callback will never fire
    public void CancelCallback(DateTimeFrames when, RenderControllerTimer c)
    {
      lock (events)
      {
        SELREFEN.Tsii.VideoTimeCode tsTime = new SELREFEN.Tsii.VideoTimeCode();

        DateTime utcWhen = when.DateTime.ToUniversalTime();

        tsTime.hour = (byte)utcWhen.Hour;
        tsTime.minute = (byte)utcWhen.Minute;
        tsTime.second = (byte)utcWhen.Second;
        tsTime.frame = (byte)when.Frames;

        ManualResetEvent wh = c.Event;

        // A callback that has already fired or been cancelled has no event, so a repeat cancel
        // does nothing.
        if (wh != null)
        {
          Log.Debug("TSIIBoard Cancel timer {0} (was for {1:D2}:{2:D2}:{3:D2}:{4:D2})",
            wh.SafeWaitHandle.DangerousGetHandle(),
            tsTime.hour, tsTime.minute, tsTime.second, tsTime.frame);

          try
          {
            board.CancelTimeCode(tsTime, wh.SafeWaitHandle.DangerousGetHandle(), SELREFEN.Tsii.TimeSource.RenderTime);
          }
          catch (Exception e)
          {
            // A failed board cancel is only logged; the handle is still released and the event
            // dropped, so the callback never fires.
            Log.Warning("Exception canceling timer: {0}", e);
          }
          if (c.MustReleaseEvent)
          {
            wh.SafeWaitHandle.DangerousRelease();
          }
          c.Event = null;
          events.Remove(wh);
          eventNotifications.Set();
        }
      }
    }

    void QueryTimeCode(ref DateTimeFrames render, ref DateTimeFrames source)
    {
      SELREFEN.Tsii.VideoTimeCode rt = new SELREFEN.Tsii.VideoTimeCode(), ct = new SELREFEN.Tsii.VideoTimeCode();

      bool success = false;
      try
      {
        if (board != null)
        {
          board.QueryTimeCode(ref rt, ref ct);
          success = true;
        }
      }
      catch (Exception e)
      {
        Log.Error("Exception in query time code: {0}", e);
        // Any query failure reopens the board, and this call falls back to the system clock.
        OpenBoard();
      }

      //If the board could not be queried or TSII timers are not used,
      //fall back to the system clock
      if (!success || !Util.Config.RenderTsiiTimers)
      {
        // Fallback clock: render time is set 2 seconds after current UTC, the preroll the board
        // normally provides.
        source = new DateTimeFrames(DateTime.UtcNow);
        // Also used when the board works but configuration disables its timers.
        render = source.AddSeconds(2);

        return;
      }

      //We have a reference to the TSII so use it
      source = ConvertTime(ct);
      render = ConvertTime(rt);
    }

    public void Shutdown()
    {
      if (timerThread != null)
      {
        timerThread.Abort();
        timerThread = null;
      }

      if (board != null)
      {
        board.Dispose();
        board = null;
      }
    }

    /// <summary>
    /// Timecodes carry no date, so this picks whichever of yesterday, today or tomorrow puts the
    /// time closest to now. This handles midnight rollover; for example, at 00:00:05 a code of
    /// 23:59:58 maps to yesterday.
    /// </summary>
    private DateTimeFrames ConvertTime(SELREFEN.Tsii.VideoTimeCode tc)
    {
      //Since there's no date information in the TSII time codes,
      //we must do a bit of work to determine the "correct" day to
      //use. In general, we compare the HDC, YDC, TDC times and pick
      //the one that's closest to now
      DateTime now = DateTime.UtcNow;
      DateTime today = now.Date;
      DateTime yesterday = today.Add(new TimeSpan(-1, 0, 0, 0));
      DateTime tomorrow = today.Add(new TimeSpan(1, 0, 0, 0));

      TimeSpan tspan = new TimeSpan(tc.hour, tc.minute, tc.second);

      //Try each possibility
      DateTime fromToday = today.Add(tspan);
      DateTime fromYesterday = yesterday.Add(tspan);
      DateTime fromTomorrow = tomorrow.Add(tspan);

      //Determine which day is actually closest to now
      TimeSpan disToday = (now - fromToday).Duration();
      TimeSpan disYesterday = (now - fromYesterday).Duration();
      TimeSpan disTomorrow = (now - fromTomorrow).Duration();

      // Ties fall through to yesterday or tomorrow rather than today.
      if (disToday < disYesterday && disToday < disTomorrow)
        return new DateTimeFrames(fromToday, tc.frame);
      else if (disYesterday < disTomorrow)
        return new DateTimeFrames(fromYesterday, tc.frame);
      else
        return new DateTimeFrames(fromTomorrow, tc.frame);
    }
  }
}
