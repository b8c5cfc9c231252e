namespace SELREFEN.I2.FS
{
    using System;
    using System.IO;
    using SELREFEN.I2.JobFactory;
    using SELREFEN.I2.Util;
    using SELREFEN.SE.Util;
    using SELREFEN.Util.JobProcessor;
    using SELREFEN.Util.Logging;
    using JobQueue = SELREFEN.I2.JobFactory.JobQueue;

    public static class ClearAnf
    {
        /// <summary>
        /// Puts the satellite receiver back on the primary channel that Config/ANFConfig.xml names
        /// (the Executioner runs this at start). Without an ANFConfig there is no receiver to reset.
        /// </summary>
        [JobFactory("clearANF", JobQueue.ProcessingAnf)]
        [JobFactorySummary("Clear ANF", "Puts the satellite receiver back on its primary channel (Config/ANFConfig.xml).", JobCategory.System)]
        public static string clearANF(JobContext context)
        {
            string configFile = Path.Combine(Config.ConfigRoot, "ANFConfig.xml");
            if (!File.Exists(configFile))
            {
                Log.Info("clearANF: no {0}, nothing to reset", configFile);
                return "no ANFConfig";
            }
            int? result = AltFeed.ResetChannel(configFile);
            if (result != 1)
            {
                throw new Exception("Resetting the receiver to its primary channel failed: " + AltFeed.GetIrdError());
            }
            Log.Info("clearANF: receiver is on its primary channel");
            return "receiver on its primary channel";
        }
    }
}
