/*
 * Holds one data mapping: a path plus a source and a target type and field name, all set by the
 * constructor and exposed through read-only properties, with no member here that changes them
 * afterwards.
 */
using System;

namespace SELREFEN.I2.RenderController.Galvavik
{
  internal class GalvavikDataWriter : ICloneable
  {
    private string path;
    private string sourceDataType;
    private string sourceDataField;
    private string targetDataType;
    private string targetDataField;

    public GalvavikDataWriter(string path, string sourceDataType, string sourceDataField, string targetDataType, string targetDataField)
    {
      this.path = path;
      this.sourceDataType = sourceDataType;
      this.sourceDataField = sourceDataField;
      this.targetDataType = targetDataType;
      this.targetDataField = targetDataField;
    }

    #region ICloneable Members

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the clone shares the same string instances; no
    /// member here can modify either object.
    /// </summary>
    public object Clone()
    {
      return MemberwiseClone();
    }

    #endregion

    public string Path { get { return path; } }
    public string SourceDataType { get { return sourceDataType; } }
    public string SourceDataField { get { return sourceDataField; } }
    public string TargetDataType { get { return targetDataType; } }
    public string TargetDataField { get { return targetDataField; } }
  }

}
