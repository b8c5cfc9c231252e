using System;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Delegate called when a file failure is detected.
	/// </summary>
	public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);

}
