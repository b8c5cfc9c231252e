/*
 * Holds a layout path and the frame it applies at, both fixed at construction; Clone returns a
 * shallow copy, which is complete because both fields are immutable values.
 */
using System;

namespace SELREFEN.I2.RenderController.Galvavik
{
    class GalvavikI2AutoLayout
    {

        private string path;
        private int layoutFrame;

        public GalvavikI2AutoLayout(string path, int layoutFrame)
        {
            this.path = path;
            this.layoutFrame = layoutFrame;
        }

        public Object Clone()
        {
            return this.MemberwiseClone();
        }
        
        public string Path
        {
            get { return this.path; }
        }

        public int LayoutFrame
        {
            get { return this.layoutFrame; }
        }
    }
}
