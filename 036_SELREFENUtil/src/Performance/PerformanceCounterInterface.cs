using System.Diagnostics;


namespace SELREFEN.Util.Performance
{
    /// <summary>
    /// Performance Counter Interface
    /// </summary>
    /// <remarks>
    ///  Allows performance counters for surfaces to be easily incremented, decremented, and
    /// reset in the HOST, Blade, and Datamanagement without any dependencies in these objects.
    /// This class makes use of the cached performance counters in the <see cref="PerformanceCounterManager"/>.
    /// </remarks>
    public class PerformanceCounterInterface
    {
        public static string SelrefenHostCategory = "SELREFEN Host";
        public static string SelrefenCategoryHelp = "SELREFEN Host Performance Monitoring Counters";

        /// <summary>
        /// Holds the counter used by the most recent call. Concurrent calls on the same instance
        /// overwrite it.
        /// </summary>
        protected PerformanceCounter counter;
        /// <summary>
        /// Increment the Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <param name="counterCategory">Category</param>
        /// <remarks>
        /// Used by DLLs without an attribute to reference to the Host.
        /// </remarks>
        public virtual void Increment(string counterName, string counterCategory)
        {
            PerformanceCounterManager pcm = PerformanceCounterManager.Instance;
            // Counters come from the shared manager's cache, so repeated calls reuse the same
            // counter instance.
            counter = pcm.GetCounter(counterName, counterCategory);
            counter.Increment();
        }

        /// <summary>
        /// Increment the Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <remarks>
        /// Used by Host deployed libraries.
        /// </remarks>
        public virtual void Increment(string counterName)
        {
            Increment(counterName, PerformanceCounterInterface.SelrefenHostCategory);
        }

        /// <summary>
        /// Decrement the Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <param name="counterCategory">Category</param>
        public virtual void Decrement(string counterName, string counterCategory)
        {
            PerformanceCounterManager pcm = PerformanceCounterManager.Instance;
            counter = pcm.GetCounter(counterName, counterCategory);
            counter.Decrement();
        }

        /// <summary>
        /// Decrement the Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <remarks>
        /// Used by Host deployed libraries.
        /// </remarks>
        public virtual void Decrement(string counterName)
        {
            Decrement(counterName, PerformanceCounterInterface.SelrefenHostCategory);
        }

        /// <summary>
        /// Reset Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <param name="counterCategory">Category</param>
        public virtual void ResetET(string counterName, string counterCategory)
        {
            PerformanceCounterManager pcm = PerformanceCounterManager.Instance;
            counter = pcm.GetCounter(counterName, counterCategory);
            // Sets the raw value to the current Stopwatch timestamp, which serves as the start
            // point for an elapsed-time counter, not as zero.
            counter.RawValue = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Reset Performance Counter
        /// </summary>
        /// <param name="counterName">Counter</param>
        /// <remarks>
        /// Used by Host deployed libraries.
        /// </remarks>
        public virtual void ResetET(string counterName)
        {
            ResetET(counterName, PerformanceCounterInterface.SelrefenHostCategory);
        }
    }
}
