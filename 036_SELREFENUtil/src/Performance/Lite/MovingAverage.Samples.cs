namespace SELREFEN.Util.Performance.Lite
{
    using System;

    public partial class MovingAverage<T, C>
    {
        /// <summary>
        /// The total of the samples divided by their number; zero with no samples.
        /// </summary>
        public T Average
        {
            get
            {
                return samples.Count == 0 ? calc.Zero() : calc.Divide(total, calc.UintToT((uint)samples.Count));
            }
        }

        /// <summary>
        /// Once the window is full the oldest sample leaves the total.
        /// </summary>
        public void AddSample(T val)
        {
            if (samples.IsFull) total = calc.Subtract(total, samples.Oldest);
            samples.Add(val);
            total = calc.Add(total, val);
        }

        /// <summary>
        /// Fills the whole window with one value.
        /// </summary>
        public void InitializeSamples(T val)
        {
            ClearSamples();
            for (int i = 0; i < samples.Capacity; i++) AddSample(val);
        }
    }
}
