/*
 * Serves files from a web root folder. It turns the request path into a location under the root
 * and rejects anything that could leave it. A directory maps to its index.html. A null return
 * means the request was not handled, so Server goes on to the next application or answers 404.
 */
namespace SELREFEN.SE.Util.Web.Applications
{
    using System;
    using System.IO;
    using System.Linq;

    public class FileWebApplication : IApplication
    {
        private readonly string webRoot;

        public FileWebApplication(string webRoot)
        {
            this.webRoot = webRoot;
        }

        public Response HandleRequest(Request request)
        {
            // Rejects any literal parent-directory segment before the path is combined with the
            // root.
            if (request.AbsolutePath.Contains("..\\") || request.AbsolutePath.Contains("../"))
            {
                return null;
            }

            // Drops the leading slash of the absolute path, so "/img/a.png" becomes "img/a.png"
            // and Path.Combine does not treat it as rooted.
            string relativePath = request.AbsolutePath.Substring(1);
            if (Path.IsPathRooted(relativePath))
            {
                return null;
            }

            string fullPath = Path.Combine(webRoot, relativePath);
            // This is a second check on the fully resolved path, which catches anything the string
            // test above lets through.
            if (!IsWithinWebRoot(fullPath))
            {
                return null;
            }

            if (Directory.Exists(fullPath))
            {
                fullPath = Path.Combine(fullPath, "index.html");
                return Response.returnFile(fullPath);
            }

            return Response.returnFile(fullPath);
        }

        private bool IsWithinWebRoot(string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(webRoot) ? "." : webRoot);
            // A separator is appended so that a root such as C:\www does not also accept
            // C:\wwwdata.
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The second clause accepts the root itself, as for a request to "/"; that path then
            // resolves to the root's index.html.
            return full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                || string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
    }
}
