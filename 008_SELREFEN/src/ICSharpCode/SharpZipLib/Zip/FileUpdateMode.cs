namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines internal values to support different archive update strategies.
	/// </summary>
	public enum FileUpdateMode
	{
		/// <summary>
		/// Safe save mode.
		/// <para>
		/// Files are saved initially to a temporary location.
		/// This is the default mode. 
		/// The behaviour is safer but may not work in every situation, especially
		/// when encryption and / or Aes compression are being used.
		/// </para>
		/// </summary>
		Safe = 0,
		
		/// <summary>
		/// Direct save mode.
		/// <para>
		/// Files are updated directly without a temporary file.
		/// This has the capability of producing corrupt archives if there is a failure
		/// </para>
		/// </summary>
		Direct = 1,
	}
}
