/*
 * Keeps a fixed-size circular window of samples plus a running total. C supplies the zero value
 * and the conversion to double, and DblAverage divides the converted total by the stored sample
 * count, throwing when there are none.
 */
namespace SELREFEN.Util.Performance.Lite
{
    using System;

    public partial class MovingAverage<T, C> : IMovingAverage<T, C>
        where C : ICalculator<T>, new()
        where T : struct
    {
        private C calc;
        protected CircularArray<T> samples;
        protected T total;

        public MovingAverage(uint nbrSamples)
        {

            // A value-type calculator comes from default(C), so its constructor does not run; a
            // class calculator is built with new C().
            this.calc = (typeof(C).IsValueType)
                ? default(C) // value type
                : new C(); // reference type

            this.samples = new CircularArray<T>(nbrSamples);
            this.total = this.calc.Zero();
        }

        public double DblAverage
        {
            get
            {
                if (this.samples.Count == 0) throw new ApplicationException("Number of samples is 0.");
                return this.calc.TToDouble(this.total) / this.samples.Count;
            }
        }

        public void ClearSamples()
        {
            this.total = this.calc.Zero();
            this.samples.Clear();
        }
    }
}
