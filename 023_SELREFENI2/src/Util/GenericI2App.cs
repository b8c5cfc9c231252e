/*
 * Entry point that passes the command-line arguments straight to I2App.Main.
 */
using SELREFEN.I2.Util;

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
