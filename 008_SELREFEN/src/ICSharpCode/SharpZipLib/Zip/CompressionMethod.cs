namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines known values for the <see cref="ZipEntry.CompressionMethod">CompressionMethod</see> used in zip entries.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// The entry is stored (no compression)
		/// </summary>
		Stored = 0,
		/// <summary>
		/// The entry is Deflated
		/// </summary>
		Deflated = 8,
		/// <summary>
		/// The entry is BZip2ed
		/// </summary>
		BZip2 = 12,
		/// <summary>
		/// Deflate64/Enhanced
		/// </summary>
		Deflate64 = 9,
		/// <summary>
		/// WinZip AES encryption marker
		/// </summary>
		WinZipAES = 99,
	}

}
