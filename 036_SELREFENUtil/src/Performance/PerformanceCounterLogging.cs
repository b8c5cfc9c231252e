using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.Performance {
  /// <summary>
  /// Logs a fixed list of counters as one line of "Category.Counter.Instance=value" entries
  /// separated by semicolons.
  /// </summary>
  public static class PerformanceCounterLogging {

    #region FIELDS: Performance counters log.

    /// <summary>
    /// A thread-safe lock object.
    /// </summary>
    private static object _lock = new object();
    /// <summary>
    /// Flat list in triples of category, counter and instance; a null instance means the counter
    /// has no instance. Its length must stay a multiple of three, since the loop reads i, i+1 and
    /// i+2.
    /// </summary>
    private static string[] _loggedCounters = new string[] {
      "Memory",   "% Committed Bytes in Use", null,
      "Memory",   "Available Bytes",          null,
      "Memory",   "Free System Page Table Entries", null,
      "Memory",   "Pool Nonpaged Bytes",      null,
      "Memory",   "Pool Paged Bytes",         null,
      "Memory",   "Pages/sec",                null,
      "Memory",   "Cache Bytes",              null,
      "Memory",   "Committed Bytes",          null,

      "Process",  "Page File Bytes",          "_Total",
      "Process",  "Page File Bytes Peak",     "_Total",
      "Process",  "Virtual Bytes",            "_Total",
      "Process",  "Virtual Bytes Peak",       "_Total",
      "Process",  "Working Set",              "_Total",
      "Process",  "Working Set Peak",         "_Total",
      "Process",  "Private Bytes",            "_Total",

      "Process",  "Page File Bytes",          ProcessNames.TWCEXECUTIONER,
      "Process",  "Page File Bytes Peak",     ProcessNames.TWCEXECUTIONER,
      "Process",  "Virtual Bytes",            ProcessNames.TWCEXECUTIONER,
      "Process",  "Virtual Bytes Peak",       ProcessNames.TWCEXECUTIONER,
      "Process",  "Working Set",              ProcessNames.TWCEXECUTIONER,
      "Process",  "Working Set Peak",         ProcessNames.TWCEXECUTIONER,
      "Process",  "Private Bytes",            ProcessNames.TWCEXECUTIONER,

      "Process",  "Page File Bytes",          ProcessNames.GALVAVIK,
      "Process",  "Page File Bytes Peak",     ProcessNames.GALVAVIK,
      "Process",  "Virtual Bytes",            ProcessNames.GALVAVIK,
      "Process",  "Virtual Bytes Peak",       ProcessNames.GALVAVIK,
      "Process",  "Working Set",              ProcessNames.GALVAVIK,
      "Process",  "Working Set Peak",         ProcessNames.GALVAVIK,
      "Process",  "Private Bytes",            ProcessNames.GALVAVIK,

      ".NET CLR Memory",  "# Bytes in all Heaps",           "_Global_",
      ".NET CLR Memory",  "# GC Handles",                   "_Global_",
      ".NET CLR Memory",  "# of Pinned Objects",            "_Global_",
      ".NET CLR Memory",  "# of Pinned Objects",            "_Global_",
      ".NET CLR Memory",  "# Total committed Bytes",        "_Global_",
      ".NET CLR Memory",  "# Total reserved Bytes",         "_Global_",
      ".NET CLR Memory",  "Finalization Survivors",         "_Global_",
      ".NET CLR Memory",  "Large Object Heap size",         "_Global_",

      ".NET CLR Memory",  "# Bytes in all Heaps",           ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "# GC Handles",                   ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "# of Pinned Objects",            ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "# of Pinned Objects",            ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "# Total committed Bytes",        ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "# Total reserved Bytes",         ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "Finalization Survivors",         ProcessNames.TWCEXECUTIONER,
      ".NET CLR Memory",  "Large Object Heap size",         ProcessNames.TWCEXECUTIONER,

      ".NET CLR Memory",  "# Bytes in all Heaps",           ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "# GC Handles",                   ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "# of Pinned Objects",            ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "# of Pinned Objects",            ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "# Total committed Bytes",        ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "# Total reserved Bytes",         ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "Finalization Survivors",         ProcessNames.GALVAVIK,
      ".NET CLR Memory",  "Large Object Heap size",         ProcessNames.GALVAVIK
      };

    #endregion

    #region METHODS: Logging performance counters.

    /// <summary>
    /// Sets the list of performance counters being logged. The counters are defined in groups of three
    /// values.
    /// </summary>
    /// <param name="counters">
    /// A array of performance counter category names, counter names and instance names. If the array is
    /// null then no counters are logged.
    /// </param>
    public static void SetCounters(params string[] counters) {
      // Null clears the list; a length not divisible by three is rejected before the lock is
      // taken, leaving the current list unchanged.
      if(counters == null) {
        counters = new string[0];
      }
      else if(counters.Length % 3 != 0) {
        throw new ArgumentException("The length of the counters array must be divisible by three.");
      }
      lock(_lock) {
        // Stores a copy so later changes to the caller's array do not affect logging.
        _loggedCounters = (string[])counters.Clone();
      }
    }

    public static string[] GetCounters()
    {
        string[] c;
        lock (_lock)
        {
            c= (string[])_loggedCounters.Clone();
        }
        return c;
    }


    /// <summary>
    /// Logs performance counters.
    /// </summary>
    public static void LogPerformanceCounters(Log.EntryType entryType = Log.EntryType.Debug) {
      LogPerformanceCounters(null, entryType);
    }

    /// <summary>
    /// Logs performance counters.
    /// </summary>
    /// <param name="msg">An optional prefix for the logged performance counters.</param>
    public static void LogPerformanceCounters(string msg, Log.EntryType entryType = Log.EntryType.Debug) {

      // Make sure that if LogPerformanceCounters is running in parallel that the second invocation skips (and
      // that we don't deadlock).
      if(!Monitor.TryEnter(_lock)) {
        return;
      }

      // Ensure that the GC2 collector runs on occasion, otherwise amount reserved is misleading.
      if(++_gen2Counter % 60 == 0) {
        Stopwatch sw = Stopwatch.StartNew();
        GC.Collect();
        sw.Stop();
        _elapsedGen2 += sw.ElapsedMilliseconds;
      }

      try {
        // Generate a log message.
        StringBuilder b = new StringBuilder();

        // Each counter is read on its own; a failing counter is logged and omitted without
        // aborting the line.
        for(int i = 0; i < _loggedCounters.Length; i += 3) {
          AppendPerformanceCounter(b, _loggedCounters[i], _loggedCounters[i + 1], _loggedCounters[i + 2]);
        }

        // Log the output.
        if(msg == null) {
          b.Insert(0, "Performance counter ");
        }
        else {
          b.Insert(0, " ").Insert(0, msg);
        }

        Log.Write(entryType, b.ToString());
      }
      finally {
        Monitor.Exit(_lock);
      }
    }

    private static StringBuilder AppendPerformanceCounter(StringBuilder b, string categoryName, string counterName, string instanceName = null) {
      try
      {
          // Opened read-only and disposed after use, so a counter is created and torn down on
          // every sample.
          PerformanceCounter pc = string.IsNullOrWhiteSpace(instanceName) ? new PerformanceCounter(categoryName, counterName, true) : new PerformanceCounter(categoryName, counterName, instanceName, true);

          // Take an initial raw sample from the counter. Some types of counters require two samples to calculate properly.
          using(pc) {
              // The first read only primes rate counters, which would report zero from one sample.
              pc.NextValue();
              // Take the performance counter measurement and add it to the log.
              return AppendPerformanceCounter(b, pc.NextValue(), categoryName, counterName, instanceName);
          }
      }
      catch(Exception ex) {
          Log.Error("Error logging performance counter " + categoryName + "." + counterName + "." + instanceName + ":" + ex.Message);
          // Sink failures.
          return b;
      }
    }

    private static StringBuilder AppendPerformanceCounter(StringBuilder b, float value, string categoryName, string counterName, string instanceName = null) {
      // Add a separator between each performance counter.
      if(b.Length > 0) {
        b.Append(";");
      }

      // Format the performance counter as NUMBER (with limited decimal places) without any culture.
      string strValue = value.ToString("F6").TrimEnd('0');
      string strValueNoDecimal = strValue.TrimEnd('.');

      // Format the performance counter name.
      string strCounterName = categoryName + "." + counterName;
      if(!string.IsNullOrWhiteSpace(instanceName)) {
        strCounterName += "." + instanceName;
      }

      // Add the value to the log string.
      b.Append(strCounterName).Append("=").Append(strValueNoDecimal);

      return b;
    }


    #endregion

    #region METHODS: Periodic performance counter monitoring.


    /// <summary>
    /// Begins periodic monitoring of performance counters. The counters are logged at the "Debug" log level.
    /// </summary>
    /// <param name="counters">An array of category names, counter names and instances names.</param>
    /// <remarks>
    /// Call StopMonitoringPerformanceCounters to stop.
    /// </remarks>
    public static void StartMonitoringPerformanceCounters(params string[] counters) {
      SetCounters(counters);
      StartMonitoringPerformanceCounters();
    }


    /// <summary>
    /// Starts logging performance counters defined by SetCounters in a background thread. The log entry type is "Debug".
    /// </summary>
    /// <remarks>
    /// Use StopMonitoringPerformanceCounters() to stop.
    /// </remarks>
    public static void StartMonitoringPerformanceCounters()
    {
        lock (_lock)
        {
            if (_stopPerformanceCounterMonitor == null)
            {
                _stopPerformanceCounterMonitor = new AutoResetEvent(false);
                // The lock and null check keep a second call from starting another thread while
                // one is running.
                new Thread(MonitorPerformanceCounters) { IsBackground = true }.Start(_stopPerformanceCounterMonitor);
            }
        }
    }


    /// <summary>
    /// Stops logging performance counters started with StartMonitoringPerformanceCounters().
    /// </summary>
    public static void StopMonitoringPerformanceCounters() {
      // Exchange makes only one caller signal the event, and clears the field so monitoring can be
      // started again.
      AutoResetEvent sem = Interlocked.Exchange(ref _stopPerformanceCounterMonitor, null);
      if(sem != null) {
        sem.Set();
      }
    }

    // Elapsed time the GC2 collector has run.
    private static long _elapsedGen2;
    // The number of times LogPerformanceCounters has excecuted.
    private static long _gen2Counter = 0;
    // Set by StopMonitoringPerformanceCounters to indicate the monitor thread should terminate.
    private static AutoResetEvent _stopPerformanceCounterMonitor;

    // The loop run by the monitor thread.
    //
    // ASSUMES: that this is used internally by PerformanceCounterLogging only.
    // stopEvent is the event made by the Start call that began this thread, since
    // StopMonitoringPerformanceCounters clears the field after signalling.
    private static void MonitorPerformanceCounters(object stopEvent) {
      bool endThread = false;

      LogPerformanceCounters("Periodic performance counter", Log.EntryType.Debug);

      do {
        // We wait for a one minute or until we are signalled to stop.
        var waitHandles = new WaitHandle[] {(AutoResetEvent)stopEvent};
        // Returns 0 when signalled and WaitTimeout after one minute; a final sample is logged in
        // both cases.
        var result= WaitHandle.WaitAny(waitHandles, 60 * 1000);

        // If we were signalled, it means we've been asked to stop.
        endThread = result == 0;

        LogPerformanceCounters("Periodic performance counter", Log.EntryType.Debug);

      } while(!endThread);
    }


    #endregion

    #region MISC internals
    private class ProcessNames {
      internal const string GALVAVIK = "galvavik";
      internal const string TWCEXECUTIONER = "SELREFEN.Executioner";
    } 
    #endregion

  }
}
