using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	#region IArchiveStorage Interface
	/// <summary>
	/// Defines facilities for data storage when updating Zip Archives.
	/// </summary>
	public interface IArchiveStorage
	{
		/// <summary>
		/// Gets the <see cref="FileUpdateMode"/> to apply.
		/// </summary>
		FileUpdateMode UpdateMode{ get; }
		
		/// <summary>
		/// Get the stream to be used for writing updated archive data.
		/// </summary>
		Stream	GetTemporaryOutput();
		
		/// <summary>
		/// Convert a temporary output stream to the final stream.
		/// </summary>
		Stream	ConvertTemporaryToFinal();
		
		/// <summary>
		/// Make a temporary copy of the original stream.
		/// </summary>
		Stream	MakeTemporaryCopy(Stream stream);
		
		/// <summary>
		/// Return a stream suitable for performing direct updates on the original source.
		/// </summary>
		Stream	OpenForDirectUpdate(Stream stream);
		
		/// <summary>
		/// Dispose of this instance.
		/// </summary>
		void Dispose();
	}
	#endregion

}
