using System.Diagnostics;

namespace SELREFEN.Util.Performance
{
    /// <summary>
    /// Performance Counter that has only one value, that can be increased or decreased
    /// </summary>
    public class ItemCounter
    {
        /// <summary>
        /// counter object
        /// </summary>
        protected PerformanceCounter counter;

        /// <summary>
        /// Constructs a new ItemCounter
        /// </summary>
        /// <param name="counterName">Name of the counter</param>
        /// <param name="counterCategory">Category of the counter - this is a constant across multiple instances</param>
        public ItemCounter(string counterName, string counterCategory)
            : this(counterName, counterCategory, "", false)
        {
        }

        /// <summary>
        /// Constructs a new ItemCounter
        /// </summary>
        /// <param name="counterName">Name of the counter</param>
        /// <param name="counterCategory">Category of the counter - this is a constant across multiple instances</param>
        /// <param name="instanceName">Name of this instance of the counter</param>
        /// <param name="isReadOnly">Is this version read-only</param>
        public ItemCounter(string counterName, string counterCategory, string instanceName, bool isReadOnly)
        {
            // Counters come from the shared manager rather than being built here, so every
            // ItemCounter goes through the one PerformanceCounterManager.Instance.
            PerformanceCounterManager manager = PerformanceCounterManager.Instance;
            // Whether writes are allowed depends on isReadOnly; the increment and set methods
            // below need a writable counter.
            this.counter = manager.GetCounter(counterName, counterCategory, instanceName, isReadOnly);
        }

        /// <summary>
        /// Increments by 1
        /// </summary>
        public virtual void Increment()
        {
            counter.Increment();
        }

        /// <summary>
        /// Increments by a number
        /// </summary>
        /// <param name="value">Value to increment by</param>
        public virtual void IncrementBy(long value)
        {
            counter.IncrementBy(value);
        }

        /// <summary>
        /// Decrements by 1
        /// </summary>
        public virtual void Decrement()
        {
            counter.Decrement();
        }

        /// <summary>
        /// Decrements by a number
        /// </summary>
        /// <param name="value">Value to decrement by</param>
        public virtual void DecrementBy(long value)
        {
            // Negating value lets one IncrementBy call move the counter down; DecrementBy(5) on a
            // value of 12 leaves 7. A negative argument raises the counter instead.
            counter.IncrementBy(-value);
        }

        /// <summary>
        /// Gets the current counter value
        /// </summary>
        /// <returns>long value of current counter value</returns>
        public virtual long GetValue()
        {
            // RawValue is the stored number before any calculation for the counter type, so for
            // averaging counters it is a running total, not the average.
            return counter.RawValue;
        }

        /// <summary>
        /// Sets the counter value
        /// </summary>
        /// <param name="newValue">long value to set the counter to</param>
        public virtual void SetValue(long newValue)
        {
            // Assigning RawValue overwrites the value outright rather than adjusting it, so a
            // concurrent Increment from another thread or process can be lost.
            counter.RawValue = newValue;
        }

        /// <summary>
        /// Gets a counter sample that can be used to calculate the actual counter value
        /// </summary>
        /// <returns>The current sample</returns>
        public virtual System.Diagnostics.CounterSample GetSample()
        {
            // A single sample is not enough for rate or average counter types; the value comes
            // from comparing two samples, e.g. CounterSample.Calculate(previous, current).
            return counter.NextSample();
        }

        /// <summary>
        /// Resets the counter to zero
        /// </summary>
        public void Reset()
        {
            // Reset is not virtual, so subclasses that override SetValue still have their counter
            // zeroed directly here.
            counter.RawValue = 0;
        }
    }

    /// <summary>
    /// Counter that keeps track of the average of something that is totaled over time.
    /// The user of this class just keeps calling IncrementBy/DecrementBy and the results will be averaged.
    /// </summary>
    public class AverageRate : ItemCounter
    {
        /// <summary>
        /// Constructs the AverageRate counter
        /// </summary>
        /// <param name="counterName">Name of the counter</param>
        /// <param name="counterCategory">Category of the counter</param>
        public AverageRate(string counterName, string counterCategory)
            : this(counterName, counterCategory, "", false)
        {
        }

        /// <summary>
        /// Constructs the AverageRate counter
        /// </summary>
        /// <param name="counterName">Name of the counter</param>
        /// <param name="counterCategory">Category of the counter - this is a constant across multiple instances</param>
        /// <param name="instanceName">Name of this instance of the counter</param>
        /// <param name="isReadOnly">Is this version read-only</param>
        public AverageRate(string counterName, string counterCategory, string instanceName, bool isReadOnly)
            : base(counterName, counterCategory, instanceName, isReadOnly)
        {
        }
    }
}
