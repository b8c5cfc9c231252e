/*
 * A job that sleeps for a set duration and logs that it did nothing, publishing the duration as
 * the Sleep attribute. The parameterless form sleeps ten seconds.
 */
using System;
using System.Threading;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util.JobProcessor.Jobs {
	public sealed class NullJob : PropertyParamsJob {
    private TimeSpan sleepDuration;

    public NullJob() : this(TimeSpan.FromSeconds(10)) { }

    public NullJob(uint millisecs) : this(TimeSpan.FromSeconds(millisecs)) { }

    public NullJob(int millisecs) : this(TimeSpan.FromSeconds(millisecs)) { }

    public NullJob(TimeSpan sleepDuration) {
      this.Sleep = sleepDuration;
    }

    public TimeSpan Sleep {
      get {
        return sleepDuration;
      }
      set {
        sleepDuration = value;

        // The attribute stays in step with the field because every constructor goes through this
        // setter.
        SetAttribute("Sleep", sleepDuration.ToString());
      }
    }

    public override void Run(JobContext context) {
      base.Run(context);

      Thread.Sleep(sleepDuration);
      Log.Info("NullJob: nothing acomplished");
    }
	}
}
