using System;

namespace SELREFEN.Util.Performance.Lite
{
    // The Intent is to allow generic calculations on datatypes that support
    // addition, subtraction, division and multiplication. 
    public interface ICalculator<T>
    {
        T Zero();

        T Add(T a, T b);

        T Subtract(T a, T b);

        T Divide(T a, T b);

        T Multiply(T a, T b);

        T UintToT(UInt32 a);

        T IntToT(Int32 a);

        T FloatToT(float a);

        T DoubleToT(double a);

        /// <summary>
        /// The only conversion out of T, so results can always be reported as double.
        /// </summary>
        Double TToDouble(T a);
    }

}
