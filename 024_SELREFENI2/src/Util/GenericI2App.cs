/*
 * Program entry point that passes the command-line arguments unchanged to I2App.Main.
 */
using SELREFEN.I2.PipelineController;

namespace SELREFEN.I2.Util
{
    public class GenericI2App
    {
        static public void Main(string[] args)
        {
            I2App.Main(args);
        }
    }
}
