namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Describes a performance counter and threshold at
    /// which the counter will be reported by the Performance Monitor.
    /// </summary>
    public struct PerformanceCounterWatchPoint
    {
        /// <summary>
        /// The name of the counter.
        /// </summary>
        public string CounterName { get; set; }

        /// <summary>
        /// The threshold above which the counter value
        /// should be reported.
        /// </summary>
        public int Threshold { get; set; }
    }
}
