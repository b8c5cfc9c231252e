namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Represents a source of data that can dynamically provide
	/// multiple data sources.
	/// </summary>
	public interface IDynamicDataSource
	{
		/// <summary>
		/// Get a source of data by name.
		/// </summary>
		/// <param name="entry">The entry to get a source for.</param>
		/// <param name="name">The name for data within a zip archive entry.</param>
		System.IO.Stream GetSource(ZipEntry entry, string name);
	}

}
