namespace SELREFEN.Util.Logging
{
    using System.Xml;
    using SELREFEN.Util.Performance;

    /// <summary>
    /// Updates a specified Performance counter to track the number of errors encountered
    /// during some period.
    ///
    /// If the default time sampling for the counter(s) used by this handler is expected to
    /// be too long and result in high errors that are transient between counter updates,
    /// then the counter should be setup with a shorter value. Check counter properties
    /// PerformanceCounter.ReadOnly and PerformanceCounter.RawValue to determine the update
    /// interval. (When a counter is in readonly but not raw mode, then it uses an exponential
    /// moving average to minimize spikes, and takes 10-11 samples to average to its true value.)
    /// Use counter property PerformanceCounter.RawValue to determine if a counter is in this mode.
    /// </summary>
    /// <remarks>
    /// Note that reset, e.g., on start of a service, should be handled in a custom installer if desired.
    /// </remarks>
    internal class ErrorFloodHandler : AbstractLogHandler
    {
        /// <summary>
        /// Every Error entry increments the counter. What it rates over depends on how the counter
        /// is defined.
        /// </summary>
        private string counterName;

        private string counterCategory;

        private PerformanceCounterInterface pci = new PerformanceCounterInterface();

        public ErrorFloodHandler(string counterName, string counterCategory)
        {
            this.counterName = counterName;
            this.counterCategory = counterCategory;
        }

        public override void Write(XmlDocument doc)
        {
            // This matches the root element name that MakeEmptyLogEntry gives Error entries,
            // including the fallback's composite entries.
            if (doc.DocumentElement.Name == Log.EntryType.Error.ToString())
            {
                pci.Increment(this.counterName, this.counterCategory);
            }
        }
    }
}
