using System;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Xml.Serialization;
using SELREFEN.Util;
using SELREFEN.SE.Util;

namespace SELREFEN.I2.Util.DataAccess
{
  // From the reference:
  //
  // Data Record Descriptors are used to specify the format of Unblocked data stored in the cache database. For
  // each unblocked data type you can create an xml file to describe the fields and formatting for this data type.
  // One of the main reasons for this is that, the record may contain other contextual "meta" information about
  // the data. For example, field radar data may eventually have a station ID, panel or product code, or the like.
  // Additional information would facilitate optimization by restricting the data being processed to the category of
  // station/product specified. Another reason for the DataRecordDescriptor is that, I2Libs may be able to minimize
  //storage and bandwidth requirements by being able to strip out, or not transport extraneous data across the
  //network to clients. Yet another reason, is that as new information types come online, having a specific type
  //descriptor can be used instead of having to alter all the code paths that access the data. It will also allow for
  //easier creation of data, since I2Libs will know how to create the XML.


  // When you create a new unblocked data record just drop in a new data record descriptor in xml format and
  // I2Libs will learn how to store and retrieve it.
  // The format of the data record descriptors is defined with the following schema:
  // <xs:element name="DataRecordDescriptor" type="SELREFEN.I2.Util.DataAccess.DataRecordDescriptor"/>
  //
  // <!-- DataRecordDescriptor -->
  // <xs:complexType name="DataRecordDescriptor">
  //  <xs:sequence>
  //    <xs:element name="DataType" type="xs:string" default="LastKnownWeatherRecord"/>
  //    <xs:element name="Key" type="SELREFEN.I2.Util.DataAccess.Key" maxOccurs="unbounded"/>
  //    <xs:element name="Expire" type="SELREFEN.I2.Util.DataAccess.DataExpire" minOccurs="0" />
  //    <xs:element name="DeleteTimeout" type="SELREFEN.I2.Util.DataAccess.DataExpire" minOccurs="0"/>
  //  </xs:sequence>
  // </xs:complexType>
  //
  // <!-- Key -->
  // <xs:complexType name="Key">
  //  <xs:sequence>
  //    <xs:element name="XPath" type="xs:string" default="DmCmnHdr/SetId" maxOccurs="unbounded"/>
  //  </xs:sequence>
  // </xs:complexType>
  //
  // <!-- DataExpire -->
  // <xs:complexType name="DataExpire">
  //  <xs:sequence>
  //    <xs:element name="XPath" type="xs:string"/>
  //    <xs:element name="Format" type="xs:string" default="yyyy-MM-ddTHH:mm:ss"/>
  //    <xs:element name="Type" type="xs:unsignedByte" default="3"/>
  //    <xs:element name="Value" type="xs:long" minOccurs="0"/>
  //  </xs:sequence>
  //</xs:complexType>

  /// <summary>
  /// Describes unblocked data records.
  /// </summary>
  public class DataRecordDescriptor : DataDescriptor
  {
    /// <summary>
    /// Tells which element of the date/time string is representing the UTC time.
    /// </summary>
    public enum TimeFormat
    {
      /// <summary>
      /// Needs to be converted from local time to UTC.
      /// </summary>
      Local = 0,
      /// <summary>
      /// UTC time, no conversion is neccessary.
      /// </summary>
      UTC = 1,
      Eastern = 2,
      /// <summary>
      /// The date/time string is represented as ellapsed seconds since the UNIX epoch.
      /// </summary>
      Epoch = 3
    }

    /// <summary>
    /// This value is used to specify the value of <see cref="ExpirationTime"/> and <see cref="DeleteTimeout"/> 
    /// that indicates that no expiration and no deletion scheme is desired.
    /// </summary>
    public const long NOT_SET = -1;

    // path to the key values record
    string[] keyXPath;
    // XPath to the expiration time record. This is optional and can be null.
    string expirationXPath;
    // If ExpirationXPath == null then this expiration time will be used. If ExpirationFormat is not null then
    // it the expiration time will be converted to UTC time.
    long expirationTime;
    // Can be one of the standard .NET date/time formats
    string expirationFormat;
    // how to treat the expiration date/time string: 
    // EASTERN - time string is in Eastern time.
    // LOCAL - time string is represented as local time, needs to be converted to UTC.
    // UTC - time string is in UTC format, no conversion is necessary.
    // EPOCH= time string represents the UNIX epoch.
    TimeFormat? expirationType = null;
    // XML serialized file containing these descriptors.
    string file;
    // value used to calculate when an object should be deleted.
    // If the value is set to null, NOT_SET or zero (0) the object will never be deleted.
    long deleteTimeout = NOT_SET;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public DataRecordDescriptor()
    {
    }

    /// <summary>
    /// Make an instance of a DataDescriptor, which contains information about 
    /// the various records in the cache database.
    /// </summary>
    /// <param name="dataType">The data type is the file name, resolvesd to a path using Toolbox.GetFilePath().</param>
    /// <returns>A DataDescriptor object</returns>
    public static DataRecordDescriptor Make(string dataType)
    {
      // The path is built with a backslash, so it resolves only on Windows-style paths.
      string descriptorFile = string.Format("{0}\\{1}.xml", Toolbox.GetFilePath(Config.DataRecordDescriptorsRoot),dataType);

      // The descriptor comes from a shared file cache, so dataType and file are set on the shared
      // instance. A missing descriptor file gives null, which callers must handle.
      DataRecordDescriptor drd = (DataRecordDescriptor)DataRecordDescriptor.cache.Get(descriptorFile);
      if (drd != null)
      {
        drd.dataType = dataType;
        drd.file = descriptorFile;
      }
      return drd;
    }

    /// <summary>
    /// Checks when the object was last updated.
    /// </summary>
    /// <param name="t">When the object was updated</param>
    /// <returns>True if the descriptor file was last written after t</returns>
    public override bool HasChangedSince(DateTime t)
    {
      // was the file rewritten after t?
      return t < System.IO.File.GetLastWriteTime(file);
    }

    /// <summary>
    /// Normalize object when disposed.
    /// </summary>
    protected override void DisposeManaged()
    {
      base.DisposeManaged();
    }

    /// <summary>
    /// The array serializes as repeated XPath elements, matching the Key type in the schema, which
    /// allows several XPaths so that a compound key is possible.
    /// </summary>
    [XmlArrayItem("XPath")]
    /// <summary>
    /// Xpath specifying the key(s) to uniquely identify a data record.
    /// </summary>
    public string[] Key
    {
      get { return keyXPath; }
      set { keyXPath = value; }
    }

    /// <summary>
    /// Gets or sets the XPath specifying the record with the expiration time.
    /// </summary>
    public string ExpirationXPath
    {
      get { return expirationXPath; }
      set { expirationXPath = value; }
    }

    /// <summary>
    /// Gets or sets the expiration time.
    /// Examples: # 43200 is 12 hours in seconds. 86400 is equivalent to 1 day in seconds.
    /// <example>
    /// <value>43200</value>
    /// <value>86400</value>
    /// </example>
    /// </summary>
    public long ExpirationTime
    {
      // With no ExpirationXPath this fixed value is used. For example 43200 means 12 hours.
      get { return expirationTime; }
      set { expirationTime = value; }
    }

    /// <summary>
    /// Gets or sets the expiration time format.
    /// <example>
    /// <para>Example for radar: "yyyy-MM-dd HH:mm"</para>
    /// <para>Example of ISO 8601: "yyyy-MM-ddTHH:mm:ss"</para>
    /// </example>
    /// </summary>
    public string ExpirationFormat
    {
      get { return expirationFormat; }
      set { expirationFormat = value; }
    }

    /// <summary>
    /// Gets or sets how the expiration date/time string is interpreted.
    /// </summary>
    public TimeFormat? ExpirationType
    {
      get { return expirationType; }
      set { expirationType = value; }
    }

    /// <summary>
    /// Gets or sets the time to live delete Timeout of the object in the cache.
    /// <example>
    /// <value>86400 is equivalent to 1 day in seconds</value>
    /// </example>
    /// </summary>
    public long DeleteTimeout
    {
      get { return deleteTimeout; }
      set { deleteTimeout = value; }
    }

    /// <summary>
    /// Loads and returns a DataDescriptor in "descriptorFile".
    /// </summary>
    /// <param name="descriptorFile">XML file containing the DataDescriptor.</param>
    /// <returns>A DataDescriptor instance initialized using the specificed file</returns>
    static DataRecordDescriptor Loader(string descriptorFile)
    {
      DataRecordDescriptor ddesc = null;

      if (File.Exists(descriptorFile))
      {
        // The opened stream is never read. It only holds the file open while deserializing, and it
        // throws if the file vanished after the Exists check.
        using (File.OpenRead(descriptorFile))
        { 
          // loads the DataDescriptor object
          try
          {
            // Deserialization validates against DataRecordDescriptor.xsd, so schema errors surface
            // here as DataAccessException.
            ddesc = SETools.DeserializeObject<DataRecordDescriptor>(descriptorFile, Path.Combine(Config.XmlSchemaRoot, "DataRecordDescriptor.xsd"));
          }
          catch (Exception e)
          {
            throw new DataAccessException(string.Format("Invalid DataRecordDescriptor file '{0}'", descriptorFile), e);
          }
        }
      }
      // Null is returned when the file does not exist.
      return ddesc;
    }

    // cache of DataDescriptors.
    static FileObjectCache<DataRecordDescriptor> cache = new FileObjectCache<DataRecordDescriptor>(Loader);
  }
}
