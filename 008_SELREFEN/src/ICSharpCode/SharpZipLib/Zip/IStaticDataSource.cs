namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Represents a source of data.
	/// </summary>
	public interface IStaticDataSource
	{
		/// <summary>
		/// Get the data source.
		/// </summary>
		/// <returns>Returns a <see cref="System.IO.Stream">stream</see> for the data required.</returns>
		System.IO.Stream GetSource();
	}

}
