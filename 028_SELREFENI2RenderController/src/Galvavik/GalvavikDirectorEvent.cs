using System;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// A keyframe event on a director's timeline: a pause point, which the playlist stretches to
    /// fill the scene, or a stop point. Positions and durations are in frames.
    /// </summary>
    public class GalvavikDirectorEvent : ICloneable
    {
        public enum DirectorEventTypes
        {
            STOP_POINT,
            PAUSE_POINT,
            UNSUPPORTED_TYPE
        }

        private string name;
        private DirectorEventTypes type;
        private long position;
        private long defaultDuration;

        public GalvavikDirectorEvent(string name, DirectorEventTypes type, long position, long defaultDuration)
        {
            this.name = name;
            this.type = type;
            this.position = position;
            this.defaultDuration = defaultDuration;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public string Name { get { return name; } }
        public DirectorEventTypes Type { get { return type; } }
        public long Position { get { return position; } }
        public long DefaultDuration { get { return defaultDuration; } }

        /// <summary>
        /// The frames this event holds the timeline: the spare frames of the scene (extraFrames)
        /// are shared among the pause points in proportion to their default durations, or all
        /// given to the pause when no pause has a default duration. Stop points hold nothing.
        /// </summary>
        public double Duration(long defaultEventDuration, double extraFrames)
        {
            if (type != DirectorEventTypes.PAUSE_POINT)
            {
                return 0;
            }
            if (defaultEventDuration <= 0)
            {
                return extraFrames;
            }
            return extraFrames * defaultDuration / defaultEventDuration;
        }
    }
}
