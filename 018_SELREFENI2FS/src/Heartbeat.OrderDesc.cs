using System;

namespace SELREFEN.I2.FS
{
  public static partial class Heartbeat
  {
    /// <summary>
    /// The two values, the later first.
    /// </summary>
    static Tuple<T, T> orderDesc<T>(T a, T b) where T : IComparable<T>
    {
      return a.CompareTo(b) >= 0 ? Tuple.Create(a, b) : Tuple.Create(b, a);
    }
  }
}
