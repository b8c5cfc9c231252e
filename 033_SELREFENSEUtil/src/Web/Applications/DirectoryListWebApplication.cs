using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SELREFEN.SE.Util.Web.Applications
{
    /// <summary>
    /// This file provides a a listing of the directory so the calling client
    /// can see the valid files that it can query
    /// </summary>
    public class DirectoryListWebApplication : IApplication
    {
        private string url;
        private DirectoryInfo directory;
        private string pattern;

        /// <summary>
        /// DirectoryListWebApplication
        /// </summary>
        /// <param name="url">the request path this application answers</param>
        /// <param name="dir">the directory to list</param>
        /// <param name="pattern">the search pattern for the listed files</param>
        public DirectoryListWebApplication(string url, string dir, string pattern)
        {
            // A missing directory is stored as null, so every request is answered with null rather
            // than throwing.
            if (Directory.Exists(dir))
            {
                directory = new DirectoryInfo(dir);
            }
            else
            {
                directory = null;
            }
            
            this.url = url;
            this.pattern = pattern; ;
        }

        public Response HandleRequest(Request request)
        {
            // Requests containing a parent-directory segment are rejected before any further
            // matching.
            if ((-1 != request.AbsolutePath.IndexOf(@"..\")) || (-1 != request.AbsolutePath.IndexOf(@"../")))
            {
                return null;
            }

            // The match is exact and case-sensitive.
            if (request.Path != url)
            {
                return null;
            }

            if (directory == null)
            {
                return null;
            }

            // Only the top level of the directory is searched, using the file-system wildcard
            // pattern.
            List<FileInfo> files = new List<FileInfo>(directory.GetFiles(pattern));
            files.Sort(new FileInfoComparer());

            XmlDocument documentComplete = new XmlDocument();
            XmlElement element = documentComplete.CreateElement("Files");
            documentComplete.AppendChild(element);

            foreach (FileInfo f in files)
            {
                XmlElement fileNameElement = documentComplete.CreateElement("File");
                fileNameElement.SetAttribute("fileName", f.Name);
                element.AppendChild(fileNameElement);
            }

            return Response.returnString(documentComplete.InnerXml, MediaType.Xml);
        }

        private class FileInfoComparer : IComparer<FileInfo>
        {
            public FileInfoComparer()
            {
            }

            public virtual int Compare(FileInfo x, FileInfo y)
            {
                // The arguments are reversed to sort newest first by last write time.
                return DateTime.Compare(y.LastWriteTime, x.LastWriteTime);
            }
        }
    }
}
