/*
 * Holds the settings of a min/max control bound to a data field: a path, a field name, a sequence
 * group, one of three range types and a data range. All of them are set once in the constructor
 * and only read afterwards.
 */
using System;

using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;


using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
  class GalvavikMinMaxController : ICloneable
  {
    public enum GalvavikMinMaxControllerType
    {
      FixedMax = 0,
      FixedMin = 1,
      FullRange = 2
    };

    public GalvavikMinMaxController(string path, string fieldName, int sequenceGroup, GalvavikMinMaxControllerType type, float dataRange)
    {
      this.path = path;
      this.fieldName = fieldName;
      this.sequenceGroup = sequenceGroup;
      this.type = type;
      this.dataRange = dataRange;
    }

    /// <summary>
    /// A shallow copy is enough, because every field is a string, a value type or an enum and none
    /// changes after construction.
    /// </summary>
    public object Clone()
    {
      return MemberwiseClone();
    }

    public string Path { get { return path; } }
    public string FieldName { get { return fieldName; } }
    public int SequenceGroup { get { return sequenceGroup; } }
    public GalvavikMinMaxControllerType Type { get { return type; } }
    public float DataRange { get { return dataRange; } }

    private string path;
    private string fieldName;
    private int sequenceGroup;
    private GalvavikMinMaxControllerType type;
    private float dataRange;
  }
}
