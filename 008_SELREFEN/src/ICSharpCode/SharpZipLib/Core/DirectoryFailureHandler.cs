using System;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Delegate called when a directory failure is detected.
	/// </summary>
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

}
