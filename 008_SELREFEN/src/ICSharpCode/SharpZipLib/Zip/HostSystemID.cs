namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Identifies the make up of the Zip archive entry
	/// </summary>
	public enum HostSystemID 
	{
		/// <summary>
		/// Values are the host IDs stored in zip headers, so they must keep these exact numbers.
		/// </summary>
		Msdos	= 0,	// MS-DOS and OS/2 (FAT / VFAT / FAT32 file systems)
		Amiga	= 1,
		OpenVms	= 2,	// OpenVMS
		Unix	= 3,	// Unix
		VMCms	= 4,	// VM/CMS
		AtariST	= 5,	// Atari ST
		OS2		= 6,	// OS/2 H.P.F.S.
		Macintosh = 7,	// Macintosh
		ZSystem	= 8,	// Z-System
		Cpm		= 9,	// CP/M
		WindowsNT = 10, // Windows NTFS
		MVS		= 11,	// MVS (OS/390 - Z/OS)
		Vse		= 12,	// VSE
		AcornRisc = 13, // Acorn Risc
		Vfat	= 14,	// VFAT
		AlternateMvs = 15, // Alternate MVS
		BeOS	= 16,	// BeOS
		Tandem	= 17,	// Tandem
		OS400	= 18,	// OS400
		OSX		= 19,	// OS/X (Darwin)
		WinZipAES = 99,	// WinZip using AES, not actually in the spec.
	}
}
