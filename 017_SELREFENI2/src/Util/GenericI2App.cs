/*
 * Entry point that passes the command-line arguments unchanged to I2App.Main.
 */
using SELREFEN.Util.Logging;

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
