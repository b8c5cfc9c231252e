/*
 * Holds the updater's install paths as public static fields; UpgradesFolder is built once from
 * SystemRoot, so later changes to SystemRoot never reach it.
 */
namespace SELREFEN.I2.Updater
{
    public class Configure
    {
        public static string RootPath = @"C:\Program Files\SELREFEN\I2";
        public static string ManagedRoot = @"C:\Program Files\SELREFEN\I2\Managed";
        public static string SystemRoot = @"C:\Program Files\SELREFEN\I2\System";
        public static string UpgradesFolder = SystemRoot + @"\Upgrades";
        public static string VolatileRoot = @"C:\Program Files\SELREFEN\I2\Volatile";
    }
}
