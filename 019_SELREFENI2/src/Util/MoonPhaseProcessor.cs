using System;

namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Static and not thread-safe: CalcMoonPhases stores today's Julian day in a shared field that
    /// ObtainCurrentPhases reads, so concurrent calls with different dates can mix their results.
    /// </summary>
    public static class MoonPhaseProcessor
    {
        #region Private Variables.
        private static int todaysJulianDate;
        #endregion
        #region Public Methods.
        /// <summary>
        /// Calculates date for moon phases and their percentages. These calculations are inaccurate and should be expected to
        /// have a precision of +/- 1 minute.
        /// </summary>
        /// <param name="date">Slam's current date. Used to calculate the moon angle.</param>
        /// <param name="findNext">The total number of phases to compute, starting from the current moon phase position.</param>
        /// <returns>List of MoonPhase objects, with the current moon phase appended last.</returns>
        public static System.Collections.Generic.List<MoonPhase> CalcPhases(DateTime date, int findNext)
        {
            // Null when no phase on or after the date falls inside the scanned lunation range;
            // callers then get null rather than a partial list.
            System.Collections.Generic.List<MoonPhase> moonArray = CalcMoonPhases(date, findNext);
            if (moonArray != null)
            {
                // Determine the moon position percentage between the current moon phase time and the next moon phase time.
                DateTime localDate = date.AddMonths(-1);

                // Starting a month back makes sure the phase just before today is in the list, so
                // today can be placed between two phases. Eight phases cover about two lunar
                // cycles.
                System.Collections.Generic.List<MoonPhase> localMoonArray = CalcMoonPhases(localDate, 8);
                double currentPhase = -1;
                int count = 0;
                foreach (MoonPhase phase in localMoonArray)
                {
                    // On or before a phase day, today takes that phase's whole value (for example
                    // full moon 2 gives 2.0).
                    if (date.Date <= phase.Date.Date)
                    {
                        currentPhase = GetPhaseValue(phase.Phase, false);
                        break;
                    }
                    else if (count < localMoonArray.Count && date.Date > phase.Date.Date && date.Date < localMoonArray[count + 1].Date.Date)
                    {
                        currentPhase = GetPhaseValue(phase.Phase, true);
                        break;
                    }
                    count++;
                }
                // The current phase goes in as a double, so its Phase holds 0 to 3.5 in half
                // steps, or -1 if no bracket was found, unlike the whole phase numbers before it.
                moonArray.Add(new MoonPhase(currentPhase, date)); // Append the current, calculated moon phase.
                return moonArray;
            }

            return null;
        }
        #endregion

        #region Private Methods.
        /// <summary>
        /// Calculates date for moon phases and moon phase percentages. These calculations are inaccurate and should be expected to
        /// have a precision of +/- 1 minute.
        /// </summary>
        /// <param name="date">Slam's current date. Used to calculate the moon angle.</param>
        /// <param name="findNext">The total number of phases to compute, starting from the current moon phase position.</param>
        /// <returns>List of MoonPhase objects</returns>
        private static System.Collections.Generic.List<MoonPhase> CalcMoonPhases(DateTime date, int findNext)
        {
            // Truncated to a whole Julian day, so every phase later on the same day counts as
            // upcoming.
            todaysJulianDate = DatetoJD(
                new int[] { date.Year, date.Month, date.Day, date.Hour, date.Minute });


            // Lunation numbers are offsets from startLun, so k - startLun is the lunation index
            // that CalcMoonPhase works from (978 - 953 = 25 at the start).
            int startLun = 953;
            int firstLunation = 978;
            const int lastLunation = 1422;
            const int phaseCount = 4;
            System.Collections.Generic.Dictionary<int, DateTime> dict = new System.Collections.Generic.Dictionary<int, DateTime>(phaseCount);
            System.Collections.Generic.List<MoonPhase> moonPhases = new System.Collections.Generic.List<MoonPhase>();

            // Scans lunations 978 to 1421 in phase order, so phases come out in time order and the
            // first ones that pass the date check are the next upcoming ones.
            for (int k = firstLunation; k < lastLunation; k++)
            {
                for (int phase = 0; phase < phaseCount; phase++)
                {
                    double phaseValue = MoonPhaseByLunation(k - startLun, phase);
                    // The dictionary holds only the most recent date for each of the four phase
                    // slots; it is overwritten on every lunation.
                    dict[phase] = JDtoDate(phaseValue);

                    if (ObtainCurrentPhases(phase, dict[phase]))
                    {
                        moonPhases.Add(new MoonPhase(phase, dict[phase]));
                        // Stops as soon as findNext phases are collected; findNext of 0 or less
                        // still returns the first match.
                        if (moonPhases.Count >= findNext)
                        {
                            return moonPhases;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Convert degrees to radians.
        /// </summary>
        /// <param name="degrees">degree value between 0 and 360</param>
        /// <returns>
        /// Returns a double type of the radian equivalent between 0 and 2 PI
        /// </returns>
        /// <remarks>
        /// Ex: ToRad(215)
        /// </remarks>
        private static double ToRad(double degrees)
        {
            // The modulo keeps the sign, so negative degrees give negative radians rather than a
            // value in 0..2π.
            degrees = degrees % 360;
            return (degrees * 0.0174532925199433);
        }

        /// <summary>
        /// JDtoDate
        /// </summary>
        /// <param name="jd">Julian.</param>
        /// <returns>DateTime object</returns>
        /// <remarks>
        /// Convert a Julian date to a gregorian date
        /// </remarks>
        private static DateTime JDtoDate(double jd)
        {
            int[] a = new int[9];

            // Julian days begin at noon; adding half a day moves the day boundary to midnight
            // before splitting into whole day and fraction.
            jd += .5;
            int ij = TrInt(jd);
            double f = jd - ij;

            int ia;
            // 2299161 is the first Gregorian day; earlier days skip the century leap-year
            // correction.
            if (ij < 2299161)
            {
                ia = ij;
            }
            else
            {
                int ka = TrInt((ij - 1867216.25) / 36524.25);
                ia = ij + 1 + ka - TrInt(ka / 4);
            }

            int ib = ia + 1524;
            int ic = TrInt((ib - 122.1) / 365.25);
            int id = TrInt(365.25 * (ic));
            int ie = TrInt((ib - id) / 30.6001);

            double g = ib - id - TrInt((30.6001 * ie)) + f;

            // The month comes out of a year that starts in March (ie 4..15), so 14 and 15 map back
            // to January and February of the following year.
            if (ie < 14)
            {
                a[1] = ie - 1;
            }
            else
            {
                a[1] = ie - 13;
            }
            if (a[1] > 2)
            {
                a[0] = ic - 4716;
            }
            else
            {
                a[0] = ic - 4715;
            }

            // Peels the day fraction into hours, then minutes, then seconds, truncating at each
            // step, so any part of a second is dropped.
            a[2] = TrInt(g);
            g -= a[2];
            g = g * 24;
            a[3] = TrInt(g);
            g = g - a[3];
            g = g * 60;
            a[4] = TrInt(g);
            g -= a[4];
            g *= 60;
            a[5] = TrInt(g);
            a[8] = -1;

            // Throws ArgumentOutOfRangeException if the year is outside what DateTime allows (1 to
            // 9999).
            DateTime cDate = new DateTime(a[0], a[1], a[2], a[3], a[4], a[5]);
            return cDate;
        }

        /// <summary>
        /// DatetoJD
        /// </summary>
        /// <param name="event_date">Date array</param>
        /// <returns>Integer value representing the julian date</returns>
        /// <remarks>
        /// Convert a gregorian date to its julian date equivalent.
        /// </remarks>
        private static int DatetoJD(int[] event_date)
        {

            int event_year = event_date[0];
            int event_month = event_date[1];
            int event_day = event_date[2];
            double event_hr = Convert.ToDouble(event_date[3]);

            event_hr += event_date[4] / 60.0;
            // Returns a truncated whole day with the hour folded in as a fraction; seconds are
            // ignored.
            int jdx = TrInt(367.0 * event_year - TrInt(7 * (event_year + TrInt((event_month + 9) / (12.0))) / 4.0) + TrInt(275 * event_month / 9.0) + event_day + 1721013.5 + event_hr / 24.0 + 1);

            return jdx;
        }

        /// <summary>
        /// Sin
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        /// <remarks>
        /// Perform a sin operation. Performed to insulate us from a domain dependent sin function.
        /// </remarks>
        private static double Sin(double a)
        {
            return Math.Sin(a);
        }

        /// <summary>
        /// Cos
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        /// <remarks>
        /// Perform a cos operation. Performed to insulate us from a domain dependent cos function.
        /// </remarks>
        private static double Cos(double a)
        {
            return Math.Cos(a);
        }

        /// <summary>
        /// TrInt
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        /// <remarks>
        /// Perform the same operation as the VB function Int.
        /// </remarks>
        private static int TrInt(double i)
        {
            // Truncates toward zero, which differs from VB Int (floor) for negative values;
            // Convert.ToInt32 throws OverflowException outside the int range.
            return Convert.ToInt32(Math.Truncate(i));
        }

        /// <summary>
        /// CalcMoonPhase
        /// </summary>
        /// <param name="k">Lunation value, including the phase fraction.</param>
        /// <param name="phi">A value of 0, 1, 2, or 3, representing the new moon, the first quarter of the moon, the full moon, or the third quarter, respectively.</param>
        /// <returns></returns>
        /// <remarks>
        /// ref : Jean Meeus, "Astronomical Basis of Calculations", Sky & Telescope, January 1991.
        /// </remarks>
        private static double CalcMoonPhase(double k, int phi)
        {
            // T is in Julian centuries counted from k; 1236.85 lunations make about one century.
            double T = k / 1236.85;
            // Mean phase time: base epoch plus whole synodic months of about 29.53 days each. For
            // example k = 1 gives 2451579.63.
            double jd = 2451550.09765 + 29.530588853 * k;
            // Eccentricity factor of Earth's orbit, which scales the terms that depend on the
            // Sun's anomaly f.
            double e = 1 + T * (-0.002516 + -0.0000074 * T);
            double f = 2.5534 + 29.10535669 * k + T * T * (-0.0000218 + -0.00000011 * T);
            double Mm = 201.5643 + 385.81693528 * k + T * T * (0.0107438 + T * (0.00001239 + -0.000000058 * T));
            double F = 160.7108 + 390.67050274 * k + T * T * (-0.0016341 * T * (-0.000002270 + 0.000000011 * T));
            double Omega = 124.7746 - 1.56375580 * k + T * T * (0.0020691 + 0.00000215 * T);
            double[] A = new double[15];
            A[0] = 0.0;
            A[1] = 299.77 + 0.107408 * k - 0.009173 * T * T;
            A[2] = 251.88 + 0.016321 * k;
            A[3] = 251.83 + 26.651886 * k;
            A[4] = 349.42 + 36.412478 * k;
            A[5] = 84.66 + 18.206239 * k;
            A[6] = 141.74 + 53.303771 * k;
            A[7] = 207.14 + 2.453732 * k;
            A[8] = 154.84 + 7.306860 * k;
            A[9] = 34.52 + 27.261239 * k;
            A[10] = 207.19 + 0.121824 * k;
            A[11] = 291.34 + 1.844379 * k;
            A[12] = 161.72 + 24.198154 * k;
            A[13] = 239.56 + 25.513099 * k;
            A[14] = 331.55 + 3.592518 * k;

            f = ToRad(f);
            Mm = ToRad(Mm);
            F = ToRad(F);
            Omega = ToRad(Omega);
            for (int i = 0; i < 15; i++)
            {
                A[i] = ToRad(A[i]);
            }

            if (phi == 0)
            {
                jd = jd - 0.40720 * Sin(Mm) + 0.17241 * e * Sin(f) + 0.01608 * Sin(2 * Mm) + 0.01039 * Sin(2 * F)
                    + 0.00739 * e * Sin(Mm - f) - 0.00514 * e * Sin(Mm + f) + 0.00208 * e * e * Sin(2 * f)
                    - 0.00111 * Sin(Mm - 2 * F) - 0.00057 * Sin(Mm + 2 * F) + 0.00056 * e * Sin(2 * Mm + f)
                    - 0.00042 * Sin(3 * Mm) + 0.00042 * e * Sin(f + 2 * F) + 0.00038 * e * Sin(f - 2 * F)
                    - 0.00024 * e * Sin(2 * Mm - f) - 0.00017 * Sin(Omega) - 0.00007 * Sin(Mm + 2 * f)
                    + 0.00004 * Sin(2 * Mm - 2 * F) + 0.00004 * Sin(3 * f) + 0.00003 * Sin(Mm + f - 2 * F)
                    + 0.00003 * Sin(2 * Mm + 2 * F) - 0.00003 * Sin(Mm + f + 2 * F) + 0.00003 * Sin(Mm - f + 2 * F)
                    - 0.00002 * Sin(Mm - f - 2 * F) - 0.00002 * Sin(3 * Mm + f) + 0.00002 * Sin(4 * Mm);
            }
            else if (phi == 2)
            {
                jd = jd - 0.40614 * Sin(Mm) + 0.17302 * e * Sin(f) + 0.01614 * Sin(2 * Mm) + 0.01043 * Sin(2 * F)
                    + 0.00734 * e * Sin(Mm - f) - 0.00515 * e * Sin(Mm + f) + 0.00209 * e * e * Sin(2 * f)
                    - 0.00111 * Sin(Mm - 2 * F) - 0.00057 * Sin(Mm + 2 * F) + 0.00056 * e * Sin(2 * Mm + f)
                    - 0.00042 * Sin(3 * Mm) + 0.00042 * e * Sin(f + 2 * F) + 0.00038 * e * Sin(f - 2 * F)
                    - 0.00024 * e * Sin(2 * Mm - f) - 0.00017 * Sin(Omega) - 0.00007 * Sin(Mm + 2 * f)
                    + 0.00004 * Sin(2 * Mm - 2 * F) + 0.00004 * Sin(3 * f) + 0.00003 * Sin(Mm + f - 2 * F)
                    + 0.00003 * Sin(2 * Mm + 2 * F) - 0.00003 * Sin(Mm + f + 2 * F) + 0.00003 * Sin(Mm - f + 2 * F)
                    - 0.00002 * Sin(Mm - f - 2 * F) - 0.00002 * Sin(3 * Mm + f) + 0.00002 * Sin(4 * Mm);
            }
            else if (phi == 1 || phi == 3)
            {
                // Quarter phases share a single series. The w correction below is added for the
                // first quarter and, with its sign flipped, for the third quarter.
                jd = jd - 0.62801 * Sin(Mm) + 0.17172 * e * Sin(f) - 0.01183 * e * Sin(Mm + f) + 0.00862 * Sin(2 * Mm)
                    + 0.00804 * Sin(2 * F) + 0.00454 * e * Sin(Mm - f) + 0.00204 * e * e * Sin(2 * f)
                    - 0.00180 * Sin(Mm - 2 * F) - 0.00070 * Sin(Mm + 2 * F) - 0.00040 * Sin(3 * Mm)
                    - 0.00034 * e * Sin(2 * Mm - f) + 0.00032 * e * Sin(f + 2 * F) + 0.00032 * e * Sin(f - 2 * F)
                    - 0.00028 * e * e * Sin(Mm + 2 * f) + 0.00027 * e * Sin(2 * Mm + f) - 0.00017 * Sin(Omega)
                    - 0.00005 * Sin(Mm - f - 2 * F) + 0.00004 * Sin(2 * Mm + 2 * F) - 0.00004 * Sin(Mm + f + 2 * F)
                    + 0.00004 * Sin(Mm - 2 * f) + 0.00003 * Sin(Mm + f - 2 * F) + 0.00003 * Sin(3 * f)
                    + 0.00002 * Sin(2 * Mm - 2 * F) + 0.00002 * Sin(Mm - f + 2 * F) - 0.00002 * Sin(3 * Mm + f);

                double w = 0.00306 - 0.00038 * e * Cos(f) + 0.00026 * Cos(Mm) - 0.00002 * Cos(Mm - f)
                    + 0.00002 * Cos(Mm + f) + 0.00002 * Cos(2 * F);

                if (phi == 3)
                {
                    w = -w;
                }
                jd += w;

                // The planetary A terms are applied only in the quarter-phase branch; new and full
                // moon return without them.
                jd = jd + 0.000325 * Sin(A[1])
                    + 0.000165 * Sin(A[2])
                    + 0.000164 * Sin(A[3])
                    + 0.000126 * Sin(A[4])
                    + 0.000110 * Sin(A[5])
                    + 0.000062 * Sin(A[6])
                    + 0.000060 * Sin(A[7])
                    + 0.000056 * Sin(A[8])
                    + 0.000047 * Sin(A[9])
                    + 0.000042 * Sin(A[10])
                    + 0.000040 * Sin(A[11])
                    + 0.000037 * Sin(A[12])
                    + 0.000035 * Sin(A[13])
                    + 0.000023 * Sin(A[14]);
            }
            return jd;
        }

        /// <summary>
        /// MoonPhaseByLunation
        /// </summary>
        /// <param name="lun">Lunation number.</param>
        /// <param name="phi">the particular lunar phase you want to calc
        /// 0 equals new moon
        /// 1 equals first qtr
        /// 2 equals full moon
        /// 3 equals last qtr (third)
        /// </param>
        /// <returns></returns>
        private static double MoonPhaseByLunation(int lun, int phi)
        {
            // Each phase is a quarter of a lunation, so phi 2 of lunation 25 gives k = 25.5.
            double k = lun + 0.25 * phi;
            return CalcMoonPhase(k, phi);
        }

        /// <summary>
        /// ObtainCurrentPhases
        /// </summary>
        /// <param name="phi"></param>
        /// <param name="phaseTime"></param>
        /// <returns></returns>
        /// <remarks>
        /// Only accept phases that are of greater or equal value to the current julian date.
        /// </remarks>
        private static bool ObtainCurrentPhases(int phi, DateTime phaseTime)
        {            
            double currentJulian = DatetoJD(
                new int[] { phaseTime.Year, phaseTime.Month, phaseTime.Day, phaseTime.Hour, phaseTime.Minute });
            // Compares at whole-day precision, so a phase earlier in the same day still counts as
            // upcoming.
            if (currentJulian - todaysJulianDate >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// GetPhaseValue
        /// </summary>
        /// <param name="phaseNum"></param>
        /// <param name="bAfter"></param>
        /// <returns></returns>
        private static double GetPhaseValue(double phaseNum, bool bAfter)
        {
            double retval = -1;
            // Each phase takes two slots: an even slot for the phase itself and an odd slot for
            // the stretch after it. For example phaseNum 3 after gives index 7, which is 3.5.
            double[] values = new double[] { 0, 0.5, 1, 1.5, 2, 2.5, 3, 3.5 };
            // Any index past the table returns -1.
            int nAfterModifier = (int)phaseNum * 2;
            if (bAfter)
            {
                nAfterModifier++;
            }
            if (nAfterModifier < values.Length)
                retval = values[nAfterModifier];

            return retval;
        }
        #endregion
    }
}
