/*
 * Implements ICalculator arithmetic for TimeSpan by converting each value to and from a number of
 * seconds.
 */
using System;

namespace SELREFEN.Util.Performance.Lite
{
    public class TimeSpanInSecondsCalculator : ICalculator<TimeSpan>
    {
        #region ICalculator<TimeSpan> Members

        public TimeSpan Zero()
        {
            return new TimeSpan();
        }

        public TimeSpan Add(TimeSpan a, TimeSpan b)
        {
            return a + b;
        }

        public TimeSpan Subtract(TimeSpan a, TimeSpan b)
        {
            return a - b;
        }

        /// <summary>
        /// Divides the second counts and returns the ratio as seconds: 10 s / 4 s gives 2.5 s. A
        /// zero divisor gives infinity or NaN, which TimeSpan.FromSeconds throws on.
        /// </summary>
        public TimeSpan Divide(TimeSpan a, TimeSpan b)
        {
            return TimeSpan.FromSeconds(a.TotalSeconds/b.TotalSeconds);
        }

        /// <summary>
        /// Multiplies the second counts and returns the product as seconds: 3 s * 4 s gives 12 s.
        /// </summary>
        public TimeSpan Multiply(TimeSpan a, TimeSpan b)
        {
            return TimeSpan.FromSeconds(a.TotalSeconds * b.TotalSeconds);
        }

        /// <summary>
        /// Each numeric input is read as a number of seconds, e.g. 90 gives 1 minute 30 seconds.
        /// </summary>
        public TimeSpan UintToT(uint a)
        {
            return TimeSpan.FromSeconds((double)a);
        }

        public TimeSpan IntToT(int a)
        {
            return TimeSpan.FromSeconds((double)a);
        }

        public TimeSpan FloatToT(float a)
        {
            return TimeSpan.FromSeconds((double)a);
        }

        public TimeSpan DoubleToT(double a)
        {
            return TimeSpan.FromSeconds(a);
        }

        /// <summary>
        /// Inverse of DoubleToT: the whole duration as fractional seconds.
        /// </summary>
        public double TToDouble(TimeSpan a)
        {
            return a.TotalSeconds;
        }

        #endregion
    }
}
