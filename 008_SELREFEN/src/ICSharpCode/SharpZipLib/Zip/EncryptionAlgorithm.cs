namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines internal values for AES encryption.
	/// </summary>
	public enum EncryptionAlgorithm
	{
		/// <summary>
		/// No encryption has been used.
		/// </summary>
		None = 0,
		
		/// <summary>
		/// Encrypted using PKZIP 2.0 or 'classic' encryption.
		/// </summary>
		PkzipClassic = 1,

        /// <summary>
        /// These are algorithm IDs as stored in zip strong-encryption headers, so the numbers must
        /// not change.
        /// </summary>
        Des = 0x6601,

        RC2 = 0x6602,

        TripleDes168 = 0x6603,

        TripleDes112 = 0x6609,

        Aes128 = 0x660e,


        Aes192 = 0x660f,


        Aes256 = 0x6610,

        RC2Corrected = 0x6702,

        Blowfish = 0x6720,

        Twofish = 0x6721,

        RC4 = 0x6801,

        ///<summary>
        ///An unknown algorithm has been used.
        ///</summary>
		Unknown = 0xffff,
	}
}
