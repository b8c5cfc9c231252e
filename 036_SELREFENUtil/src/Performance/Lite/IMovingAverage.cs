/*
 * Contract for a moving average over struct values, with the arithmetic supplied by a calculator
 * type created through new().
 */
using System;

using SELREFEN.Util.Performance;

namespace SELREFEN.Util.Performance.Lite
{
    public interface IMovingAverage<T, C> where T : struct where C : ICalculator<T>, new()
    {
        Double DblAverage { get; }

        T Average { get; }

        void AddSample(T val);

        void ClearSamples();

        void InitializeSamples(T val);
    }
}
