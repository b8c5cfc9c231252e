using System.Linq;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Provides <see cref="ZipEntry"/> factory methods.
	/// </summary>
	public interface IEntryFactory
	{
		/// <summary>
		/// Make a <see cref="ZipEntry"/> for a file.
		/// </summary>
		/// <param name="fileName">The name of the file to create an entry for.</param>
		/// <returns>The created <see cref="ZipEntry"/> file entry.</returns>
		ZipEntry MakeFileEntry(string fileName);

		/// <summary>
		/// Make a <see cref="ZipEntry"/> for a file.
		/// </summary>
		/// <param name="fileName">The name of the file to create an entry for.</param>
		/// /// <param name="useFileSystem">If true, entry detail is retrieved from the file system if the file exists.</param>
		/// <returns>The created <see cref="ZipEntry"/> file entry.</returns>
		ZipEntry MakeFileEntry(string fileName, bool useFileSystem);

		/// <summary>
		/// Make a <see cref="ZipEntry"/> for a directory.
		/// </summary>
		/// <param name="directoryName">The raw untransformed directory name.</param>
		/// <returns>The created <see cref="ZipEntry"/> directory entry.</returns>
		ZipEntry MakeDirectoryEntry(string directoryName);

		/// <summary>
		/// Make a <see cref="ZipEntry"/> for a directory.
		/// </summary>
		/// <param name="directoryName">The raw untransformed directory name.</param>
		/// <param name="useFileSystem">If true, entry detail is retrieved from the file system if the file exists.</param>
		/// <returns>The created <see cref="ZipEntry"/> directory entry.</returns>
		ZipEntry MakeDirectoryEntry(string directoryName, bool useFileSystem);

		/// <summary>
		/// Get/set the <see cref="ICSharpCode.SharpZipLib.Core.INameTransform"/> applicable.
		/// </summary>
		ICSharpCode.SharpZipLib.Core.INameTransform NameTransform { get; set; }
	}

}
