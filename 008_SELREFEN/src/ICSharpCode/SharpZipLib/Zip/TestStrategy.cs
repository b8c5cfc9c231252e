namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// The strategy to apply to testing.
	/// </summary>
	public enum TestStrategy
	{
		/// <summary>
		/// Find the first error only.
		/// </summary>
		FindFirstError,
		
		/// <summary>
		/// Find all possible errors.
		/// </summary>
		FindAllErrors,
	}

}
