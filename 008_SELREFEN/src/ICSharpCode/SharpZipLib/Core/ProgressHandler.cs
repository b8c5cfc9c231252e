namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Define the delegate invoked to report progress when writing or reading zip archives.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);

}
