using System;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines internal values for General Bit Flags
	/// </summary>
	[Flags]
	public enum GeneralBitFlags
	{
		/// <summary>
		/// Bit 0 if set indicates that the file is encrypted
		/// </summary>
		Encrypted = 1,

		/// <summary>
		/// Bits 1 and 2 - Two bits defining the compression method (only for Method 6 Imploding and 8,9 Deflating)
		/// </summary>
		Method = 2 + 4,

		/// <summary>
		/// Bit 3 if set indicates a trailing data desciptor is appended to the entry data
		/// </summary>
		Descriptor = 8,

		/// <summary>
		/// Bit 4 is reserved for use with method 8 for enhanced deflation
		/// </summary>
		ReservedPKware4 = 16,

		/// <summary>
		/// Bit 5 if set indicates the file contains Pkzip compressed patched data.
		/// Requires version 2.7 or greater.
		/// </summary>
		Patched = 32,

		/// <summary>
		/// Bit 6 if set indicates strong encryption has been used for this entry.
		/// </summary>
		StrongEncryption = 64,

		/// <summary>
		/// Bit 7 is currently unused
		/// </summary>
		Unused7 = 128,

		/// <summary>
		/// Bit 8 is currently unused
		/// </summary>
		Unused8 = 256,
		/// <summary>
		/// Bit 9 is currently unused
		/// </summary>
		Unused9 = 512,
		/// <summary>
		/// Bit 10 is currently unused
		/// </summary>
		Unused10 = 1024,

		/// <summary>
		/// Bit 11 if set indicates the filename and
		/// comment fields for this file must be encoded using UTF-8.
		/// </summary>
		UnicodeText = 2048,

		/// <summary>
		/// Bit 12 is documented as being reserved by PKware for enhanced compression.
		/// </summary>
		EnhancedCompress = 4096,

		/// <summary>
		/// Bit 13 if set indicates that values in the local header are masked to hide
		/// their actual values, and the central directory is encrypted.
		/// <para>
		/// Used when encrypting and selecting the Deflate or Deflate64 compression methods
		/// to mask the value of the length of the compressed data.
		/// </para>
		/// </summary>
		HeaderMasked = 8192,

		/// <summary>
		/// Bit 14 is documented as being reserved for use by PKware
		/// </summary>
		ReservedPkware14 = 16384,

		/// <summary>
		/// Bit 15 is documented as being reserved for use by PKware
		/// </summary>
		ReservedPkware15 = 32768
	}
}
