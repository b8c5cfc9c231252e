namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Generic entry point that starts the I2 application.
    /// </summary>
    public class GenericI2App
    {

        public static void Main(string[] args)
        {
            // Passes the arguments unchanged to I2App.Main.
            I2App.Main(args);
        }
    }
}
