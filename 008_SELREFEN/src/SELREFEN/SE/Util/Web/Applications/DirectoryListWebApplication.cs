/*
 * Serves an XML list of the files in one folder that match a pattern, but only for requests whose
 * path equals the configured url. Whether the folder exists is checked once, at construction; if
 * it was missing then, every request returns null. Requests containing parent-directory segments,
 * or with a different path, also return null. Matching files are sorted newest write first and
 * returned as a Files root that holds one File element per name.
 */
namespace SELREFEN.SE.Util.Web.Applications
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    public class DirectoryListWebApplication : IApplication
    {
        private string url;
        private DirectoryInfo directory;
        private string pattern;
        
        public DirectoryListWebApplication(string url, string dir, string pattern)
        {
            if (Directory.Exists(dir))
            {
                directory = new DirectoryInfo(dir);
            }
            else
            {
                directory = null;
            }
            this.url = url;
            this.pattern = pattern;
        }

        /// <summary>
        /// Compare is called with y before x, so the order is descending: a file written later
        /// sorts ahead of an older one.
        /// </summary>
        private class FileInfoComparer : IComparer<FileInfo>
        {
            public FileInfoComparer()
            {
            }

            #region Comparer<FileInfo> Members

            public virtual int Compare(FileInfo x, FileInfo y)
            {
                return DateTime.Compare(y.LastWriteTime, x.LastWriteTime);
            }

            #endregion  // IComparer<FileInfo>
        }
        #region IApplication Members

        public Response HandleRequest(Request request)
        {
            // This check runs before the path match, so a traversal attempt is refused no matter
            // which url it targets.
            if (request.AbsolutePath.Contains("..\\") || request.AbsolutePath.Contains("../"))
            {
                // Extremely simple deny any bad requests
                return null;
            }
            // An exact, case-sensitive match: "/list/" does not match "/list".
            if (request.Path != url)
            {
                return null;
            }
            if (directory == null)
            {
                // We didnt find the related dir on filesystem
                return null;
            }
            // Now get our listings and return it
            List<FileInfo> files = new List<FileInfo>(directory.GetFiles(pattern));
            // GetFiles does not recurse and takes wildcards such as "*.log". Only the top folder
            // is listed.
            FileInfoComparer c = new FileInfoComparer();
            files.Sort(c);

            XmlDocument xd = new XmlDocument();
            XmlElement xfiles = xd.CreateElement("Files");
            xd.AppendChild(xfiles);
            foreach (FileInfo info in files)
            {
                XmlElement xfile = xd.CreateElement("File");
                xfile.SetAttribute("fileName", info.Name);
                xfiles.AppendChild(xfile);
            }

            // InnerXml carries no XML declaration, so the body starts with the Files element.
            return Response.returnString(xd.InnerXml, MediaType.Xml);
                
        }

        #endregion  // IApplication
    }
}
