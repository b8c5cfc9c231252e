namespace SELREFEN.Util.Logging
{
    using System;
    using SELREFEN.Util.Performance.Lite;

    /// <summary>
    /// Enables tracking the event rate for a series of events. This class computes a moving average
    /// of the events based on how many samples are kept in the calculation.
    ///
    /// The time between an event is calculated as the samples to be added. Thus, if there have been
    /// only 2 events and now this is the 3rd event, then the sample added is the difference in times of
    /// the 3rd and 2nd events. This sample is added to the series of samples to be used to calculate the
    /// net average frequency between consecutive events. If there are more than (NbrSamples-1) event samples,
    /// then the oldest sample is dropped and the average frequency recalculated with this sample dropped
    /// out and the updated sample added.
    ///
    /// Finally, the average frequency is evaluated against the cutoff frequency to determine whether or not
    /// the frequency of events is sufficiently low to warrant continuing to log events.
    /// </summary>
    public class MessageRateLimiter : MovingAverage<TimeSpan, TimeSpanInSecondsCalculator>, IMessageRateLimiter
    {
        /// <summary>
        /// Last time of event.
        /// </summary>
        private DateTime? lastWrite = null;

        public MessageRateLimiter(uint nbrSamples, TimeSpan cutOffFreq)
            : this(nbrSamples, cutOffFreq, null)
        {
        }

        public MessageRateLimiter(uint nbrSamples, TimeSpan cutOffFreq, DateTime? lastWrite) : base(nbrSamples)
        {
            this.LastWrite = lastWrite;
            this.CutOffFreq = cutOffFreq;
        }
        
        /// <summary>
        /// Resets the limiter for being used on a new series of events (e.g., when monitoring
        /// rate of events within a certain window)
        /// </summary>
        public void Reset()
        {
            this.LastWrite = null;
            this.ClearSamples();
        }
        
        /// <summary>
        /// Adds an event being "written"
        /// </summary>
        public void AddEvent()
        {
            AddEvent(DateTime.Now);
        }

        /// <summary>
        /// Adds an event being "written"
        /// </summary>
        public void AddEvent(DateTime thisWrite)
        {
            DateTime? lastWrite = LastWrite;
            // The first event only sets LastWrite. A sample is produced from the second event
            // onward.
            if (lastWrite != null) AddSample(thisWrite - LastWrite.Value);
            LastWrite = thisWrite; // Start next sampling period
        }

        /// <summary>
        /// Checks the limiter to see if the log should be disabled because the event rate is within the cutoff.
        /// </summary>
        /// <returns>True if the log should be disabled, false otherwise.</returns>
        public bool AtCutOffFreq()
        {
            // With no samples yet, logging is never cut off. A lower average gap means a higher
            // event rate.
            return samples.Count != 0 && this.Average <= CutOffFreq;
        }

        public bool UpdateAndCheck()
        {
            AddEvent();
            // Returns true while logging should continue. The event is counted even when it will
            // be suppressed.
            return !AtCutOffFreq();
        }

        /// <summary>
        /// Gets or sets the time of the last write/attempted write.
        /// </summary>
        public DateTime? LastWrite
        {
            get { return lastWrite; }
            set { lastWrite = value; }
        }

        /// <summary>
        /// Gets or sets the cut off frequency for averaging samples that, when the sample average frequency is below
        /// this limit, indicates the calling mechanism should stop logging events of this type.
        /// </summary>
        public TimeSpan CutOffFreq { get; set; }
    }
}
