/*
 * Supplies float arithmetic and conversions for the ICalculator<float> contract, each a direct
 * operator or numeric cast.
 */
namespace SELREFEN.Util.Performance.Lite {
  public class FloatCalculator: ICalculator<float> {
    public float Zero() {
      return 0;
    }

    public float Add(float a, float b) {
      return a + b;
    }

    public float Subtract(float a, float b) {
      return a - b;
    }

    /// <summary>
    /// Dividing by zero yields infinity or NaN instead of throwing.
    /// </summary>
    public float Divide(float a, float b) {
      return a / b;
    }

    public float Multiply(float a, float b) {
      return a * b;
    }

    /// <summary>
    /// An integer above 2^24 in magnitude may be rounded when widened to float.
    /// </summary>
    public float UintToT(uint a) {
      return a;
    }

    public float IntToT(int a) {
      return a;
    }

    public float FloatToT(float a) {
      return (float)a;
    }

    public float DoubleToT(double a) {
      return (float)a;
    }

    public double TToDouble(float a) {
      return a;
    }
  }
}
