using System;
using System.IO;

namespace SELREFEN.SE.Util.Web.Applications {
	public class FileWebApplication : IApplication {

		private readonly string webRoot;

		public FileWebApplication( string webRoot) {
			this.webRoot = webRoot;
		}

		/// <summary>
		/// Returns null to let the next application try when the path holds "../" or "..\" or
		/// resolves outside the root.
		/// </summary>
		public Response HandleRequest( Request request ) {
			// Verify we are not concerned with escaping above our intentional root
			if(request.AbsolutePath.Contains("..\\")|| request.AbsolutePath.Contains("../") ) {
				return null;
			}
			
			// Trim the first character from our absolute path
			// .\<foo>
			string path = Path.Combine( webRoot,  request.AbsolutePath.Substring( 1 ) );

			// The resolved path has to stay inside the web root
			if( !IsUnderRoot( path ) ) {
				return null;
			}

			// Return the index.html when requested for a folder
			if( Directory.Exists( path ) ) {
				// A folder maps to its index.html. Whether that file exists is not checked here.
				path = Path.Combine( path, "index.html" );		
				return Response.returnFile( path );
			}

			return Response.returnFile( path );
		}

		/// <summary>
		/// Both paths are made absolute with trailing separators trimmed. The separator added
		/// before StartsWith stops a sibling such as "rootx" matching "root". An empty root means
		/// the current directory.
		/// </summary>
		private bool IsUnderRoot( string path ) {
			string root = Path.GetFullPath( string.IsNullOrEmpty( webRoot ) ? "." : webRoot )
				.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
			string full = Path.GetFullPath( path )
				.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
			return full.Equals( root, StringComparison.OrdinalIgnoreCase )
				|| full.StartsWith( root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase );
		}
	}
}
