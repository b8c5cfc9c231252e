using System.IO;
using SELREFEN.Util.Logging;
using Config = SELREFEN.I2.Util.Config;

namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// The install's folders: those of the I2 config, which Load reads from the install tree that is
    /// the working folder (Config/I2AppConfig.xml), as full paths.
    /// </summary>
    public class Configure
    {
        public static void Load()
        {
            Config.LoadConfigFile("Config/I2AppConfig.xml");
            // The Updater logs as Program sets it up, not with the applications' handlers of the config.
            Log.ClearHandlers();
        }

        /// <summary>
        /// Relative config paths are resolved against the working folder at the time of each call,
        /// so changing that folder later moves every path below.
        /// </summary>
        public static string RootPath { get { return Path.GetFullPath(Config.RootPath); } }
        public static string ManagedRoot { get { return Path.GetFullPath(Config.ManagedRoot); } }
        public static string SystemRoot { get { return Path.GetFullPath(Config.SystemRoot); } }
        /// <summary>
        /// The update zips, and the product catalogs under Upgrades\Catalogs, live here.
        /// </summary>
        public static string UpgradesFolder { get { return Path.Combine(SystemRoot, "Upgrades"); } }

        public static string VolatileRoot { get { return Path.GetFullPath(Config.VolatileRoot); } }
    }
}
