/*
 * Process entry point that hands the command-line arguments to I2App.Main.
 */
namespace SELREFEN.I2.Util
{
	public class GenericI2App
	{
		public static void Main(string[] args)
		{
			I2App.Main(args);
		}
	}
}
