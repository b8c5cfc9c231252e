/*
 * An immutable record of four values describing a pause point, set once in the constructor and
 * exposed through read-only properties. Clone returns a MemberwiseClone copy; since every field is
 * a string or an int and none can change after construction, the copy behaves as an independent
 * object.
 */
using System;

namespace SELREFEN.I2.RenderController.Galvavik
{
    class GalvavikPausePointController: ICloneable
    {
        private string path;
        private string fieldName;
        private string name;
        private int totalDurationOffset;
        public GalvavikPausePointController(string path, string fieldName, string name, int totalDurationOffset)
        {
            this.path = path;
            this.fieldName = fieldName;
            this.name = name;
            this.totalDurationOffset = totalDurationOffset;
        }

        public Object Clone()
        {
            return this.MemberwiseClone();
        }

        public string Path
        {
            get { return this.path; }
        }
        
        public string FieldName
        {
            get { return this.fieldName; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public int TotalDurationOffset
        {
            get { return this.totalDurationOffset; }
        }
    }
}
