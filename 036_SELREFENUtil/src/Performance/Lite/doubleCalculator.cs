/*
 * Implements ICalculator for double: each operation is the plain double operator, and each
 * conversion is a widening cast to double.
 */
namespace SELREFEN.Util.Performance.Lite
{
    public class doubleCalculator : ICalculator<double>
    {
        public double Zero() 
        {
            return 0.0;
        } 
    
        public double Add(double a, double b)
    	{ 
    	    return (double)(a + b); 
    	} 
     
    	public double Subtract(double a, double b) 
    	{ 
    	    return (double)(a - b); 
    	} 
 
    	public double Divide(double a, double b) 
    	{ 
    	    // Follows IEEE rules, so dividing by zero gives infinity or NaN instead of throwing.
    	    return (double)(a / b); 
    	} 
 
    	public double Multiply(double a, double b) 
    	{ 
    	    return (double)(a * b); 
    	} 
	 
    	/// <summary>
    	/// Every uint value fits exactly in a double.
    	/// </summary>
    	public double UintToT(uint a)		 
    	{ 
    	    return (double)a; 
    	} 
 
    	public double IntToT(int a)		 
    	{ 
    	    return (double)a; 
    	} 
 
    	public double FloatToT(float a)		
    	{ 
    	    return (double)a; 
    	} 
    
		public double DoubleToT(double a)				 
		{ 
			return ((double)a); 
		} 
    
		public double TToDouble(double a)				 
		{ 
			return ((double)a); 
		} 
    }
}
