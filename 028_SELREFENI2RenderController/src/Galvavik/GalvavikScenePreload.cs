/*
 * Holds one flag, fixed at construction, saying whether a scene preload uses its start time. Clone
 * is a shallow copy, which is enough for a lone bool.
 */
using System;

namespace SELREFEN.I2.RenderController.Galvavik
{
    public class GalvavikScenePreload : ICloneable
    {
        private bool useStartTime;

        public GalvavikScenePreload(bool useStartTime)
        {
            this.useStartTime = useStartTime;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public bool UseStartTime
        {
            get { return useStartTime; }
        }
    }
}
