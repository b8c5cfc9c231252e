/*
 * Hands SharpZipLib a new read-only file stream each time GetSource is called; the path is only
 * opened then.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SELREFEN.SE.Util.Zip
{
    public class FileDataSource : IStaticDataSource
    {
        private string path;

        public FileDataSource(string path)
        {
            this.path = path;
        }

        public Stream GetSource()
        {
            return File.OpenRead(path);
        }
    }
}
