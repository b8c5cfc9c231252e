using System;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// One moon phase and when it happens: 0 new moon, 1 first quarter, 2 full moon, 3 last
    /// quarter (the current phase of a day may lie half way between two: 0.5, 1.5, ...).
    /// </summary>
    public class MoonPhase
    {
        public MoonPhase(double phase, DateTime date)
        {
            Phase = phase;
            Date = date;
        }

        public double Phase { get; private set; }

        public DateTime Date { get; private set; }
    }
}
