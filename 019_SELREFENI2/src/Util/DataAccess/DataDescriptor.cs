using System;
using System.Linq;
using SELREFEN.Util;

namespace SELREFEN.I2.Util.DataAccess
{
	/// <summary>
	/// Base class for DataRecordDescriptors and DataViewDescriptors
	/// that are used to extract data items from various sources.
	/// .</summary>
	public abstract class DataDescriptor : Disposable
	{
		/// <summary>Modification date of xml descriptor file
		/// .</summary>
		protected DateTime modificationDate; 
		/// <summary>Data type associated with this descriptor
		/// .</summary>
		protected string dataType;

		/// <summary>
		/// Dertermine whether this descriptor has been modified since a given time.
		/// .</summary>
		/// <param name="t"> Time to check modification time against
		/// .	
		/// </param>
		/// <returns> True if modified
		/// .	
		/// </returns>
		public abstract bool HasChangedSince (System.DateTime t);
		
		/// <summary>
		/// Construct one of the concrete descriptor classes based on
		/// the requested data ype.
		/// .</summary>
		/// <param name="dataType"> Descriptor base name
		/// .	
		/// </param>
		/// <returns> Desacriptor object
		/// .	
		/// </returns>
		public static DataDescriptor CreateFromDataType (string dataType)
		{    
			// Record descriptors take precedence. The view descriptor is tried only when no record
			// descriptor exists for this data type, and the result is null if neither exists.
			DataDescriptor dmc;
    
			dmc = DataRecordDescriptor.Make (dataType);
			if (dmc == null)
				dmc = DataViewDescriptor.Make (dataType);
        
			return dmc;
		}

		/// <returns> Returns the DataType.
		/// </returns>
		public string DataType { get { return this.dataType; } }

	}  // DataDescriptor class
}
