using System.Collections.Generic;
using System.IO;
using SELREFEN.I2.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// Keeps the data pool files (paths relative to the Galvavik data root) that an
    /// UpdateGalvavikDpFiles document named, and sends their content to the engine's data device
    /// before the next playlist is loaded.
    /// </summary>
    public class GalvavikDpFileManager
    {
        private static readonly GalvavikDpFileManager instance = new GalvavikDpFileManager();
        private readonly List<string> updatedDpFiles = new List<string>();

        public static GalvavikDpFileManager Instance()
        {
            return instance;
        }

        public void UpdateDpFiles(List<string> dpFiles)
        {
            lock (updatedDpFiles)
            {
                updatedDpFiles.AddRange(dpFiles);
            }
        }

        public void SendUpdatedDPFiles()
        {
            lock (updatedDpFiles)
            {
                GalvavikConnection connection = GalvavikConnection.Instance();
                foreach (string dpFile in updatedDpFiles)
                {
                    Log.Info("Sending data pool file {0}", dpFile);
                    string content = File.ReadAllText(Path.Combine(Config.GalvavikDataRoot, dpFile));
                    connection.SendGenericCmd(string.Format("{0}*PARAMETER*Data SET {1}", connection.DataDevice, content), connection.ConnectionSessionId);
                }
                updatedDpFiles.Clear();
            }
        }
    }
}
