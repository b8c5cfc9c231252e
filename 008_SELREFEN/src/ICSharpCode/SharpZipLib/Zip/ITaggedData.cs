using System.Linq;

namespace ICSharpCode.SharpZipLib.Zip
{
	#region ITaggedData
	/// <summary>
	/// Defines the contract for tagged data within a zip archive extra data section.
	/// <para>
	/// Tagged data is held within the extra data fields, and has an identifier 
	/// along with data formatted specifically for the identifier.
	/// </para>
	/// <para>
	/// As well as <see cref="ITaggedData">tagged data</see> access it can be useful to
	/// remove unwanted instances via the <see cref="ZipExtraData.RemoveData"> RemoveData </see>
	/// method.
	/// </para>
	/// </summary>
	public interface ITaggedData
	{
		/// <summary>
		/// Get the ID for this tagged data value.
		/// </summary>
		short TagID {
			// The ID decides how the bytes are read. SetData receives a slice of a larger buffer,
			// so it must read only count bytes from offset. The factory returns null for an absent
			// tag.
			get;
		}

		/// <summary>
		/// Set the contents of this instance from the data passed.
		/// </summary>
		/// <param name="data"> The data to extract contents from.</param>
		/// <param name="offset">The offset to begin extracting data from.</param>
		/// <param name="count">The number of bytes to extract.</param>
		void SetData(byte[] data, int offset, int count);
		
		/// <summary>
		/// Get the data representing this instance.
		/// </summary>
		/// <returns>Returns the data for this instance.</returns>
		byte[] GetData();
	}
	#endregion

	#region ITaggedData Factory interface
	/// <summary>
	/// A factory that creates <see cref="ITaggedData">tagged data</see> instances.
	/// </summary>
	internal interface ITaggedDataFactory
	{
		/// <summary>
		/// Get data for a specific tag value.
		/// </summary>
		/// <param name="tag">The tag ID to find.</param>
		/// <param name="data">The data to search.</param>
		/// <param name="offset">The offset to begin extracting data from.</param>
		/// <param name="count">The number of bytes to extract.</param>
		/// <returns>The located <see cref="ITaggedData"/> value found, or null if not found.</returns>
		ITaggedData Create(short tag, byte[] data, int offset, int count);
	}
	#endregion

}
