using System.IO;
using System.Linq;

namespace SELREFEN.I2.Util.DataAccess
{
    /// <summary>
    /// File paths of the descriptors: relative ones are under the install root, and either
    /// separator may be used.
    /// </summary>
    public static class FileUtility
    {
        public static string GetFullFilePath(string path)
        {
            string local = path.Replace('\\', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(local) ? local : Path.Combine(Config.RootPath, local);
        }

        /// <summary>
        /// True when the file exists; a file name with wildcards ("name.*") matches any such file.
        /// </summary>
        public static bool DoesFileExist(string path)
        {
            string full = GetFullFilePath(path);
            string name = Path.GetFileName(full);
            if (name.IndexOfAny(new[] { '*', '?' }) < 0)
            {
                return File.Exists(full);
            }
            string dir = Path.GetDirectoryName(full);
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, name).Any();
        }
    }
}
