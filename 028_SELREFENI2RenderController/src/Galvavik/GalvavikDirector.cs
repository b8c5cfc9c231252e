using System;
using System.Collections.Generic;
using System.Linq;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
  /// <summary>
  /// A representation of a GalvavikEngine "Director," in that it can be used in I2 to get information about a
  /// director that's present in the Galvavik Scene File
  /// </summary>
  public class GalvavikDirector : ICloneable
  {
    private string name;
    private long duration;
    private long startFrame;
    /// <summary>
    /// Events are kept in insertion order, which the timing calculations treat as timeline order.
    /// </summary>
    private List<GalvavikDirectorEvent> eventList = new List<GalvavikDirectorEvent>();
    private List<string> animList = new List<string>();
    private List<DirectorSoundClip> soundList = new List<DirectorSoundClip>();
    private GalvavikScene parentScene;

    public GalvavikDirector(string name, long duration, long startFrame, GalvavikScene scene)
    {
      this.name = name;
      this.duration = duration;
      this.startFrame = startFrame;
      this.parentScene = scene;

      if (startFrame != 0)
      {
        // Timing calculations take positions relative to frame 0, so a non-zero start frame shifts
        // every computed time.
        Log.Warning("Timeline {0} starts at frame {1}. Should = 0. Playback of scene {2} may be affected.", name, startFrame, parentScene.GalvavikPath);
      }
    }

    public override string ToString()
    {
      // The string has no closing parenthesis, and parentScene.Id throws if no scene is set.
      return "GalvavikDirector(Name=" + name + ", Duration=" + duration + ", StartFrame=" + startFrame + ", ParentScene=" + parentScene.Id;
    }

    #region ICloneable Members

    public object Clone()
    {
      // Clone makes deep copies of the lists, but the parent scene reference stays shared with the
      // original.
      GalvavikDirector clone = (GalvavikDirector)this.MemberwiseClone();
      clone.animList = new List<string>(this.animList);

      clone.soundList = new List<DirectorSoundClip>();
      DirectorSoundClip soundClone;
      foreach (DirectorSoundClip clip in this.soundList)
      {
        soundClone = (DirectorSoundClip)clip.Clone();
        clone.soundList.Add(soundClone);
      }

      clone.eventList = new List<GalvavikDirectorEvent>();
      GalvavikDirectorEvent storyEventClone;
      foreach (GalvavikDirectorEvent storyEvent in this.eventList)
      {
        storyEventClone = (GalvavikDirectorEvent)storyEvent.Clone();
        clone.eventList.Add(storyEventClone);
      }

      return clone;
    }

    #endregion

    public string Name
    {
      get { return name; }
      set { name = value; }
    }
    public long Duration
    {
      get { return duration; }
      set { duration = value; }
    }
    public long StartFrame
    {
      get { return startFrame; }
      set { startFrame = value; }
    }
    public IList<GalvavikDirectorEvent> EventList
    {
      get { return this.eventList; }
    }
    public IList<string> AnimationList
    {
      get { return this.animList; }
    }
    public IList<DirectorSoundClip> SoundList
    {
      get { return this.soundList; }
    }
    public long DefaultEventDuration
    {
      get
      {
        long duration = 0;
        foreach (GalvavikDirectorEvent e in eventList)
        {
          duration += e.DefaultDuration;
        }
        return duration;
      }
    }
    public GalvavikScene ParentScene
    {
      set { parentScene = value; }
    }

    /// <summary>
    /// Retrieves a specific director event
    /// </summary>
    /// <param name="eventName">The Name of the event to retrieve</param>
    /// <returns>The DirectorEvent queried for, or null if the timeline doesn't contain it</returns>
    public GalvavikDirectorEvent GetDirectorEvent(string eventName)
    {
      return eventList.Find(
        delegate(GalvavikDirectorEvent e)
        {
          return e.Name == eventName;
        }
      );
    }

    /// <summary>
    /// Calculates the time that's available to a producer to work in the given
    /// pause event, taking into account non-adjusted event times and durations.
    /// </summary>
    /// <param name="eventName">The name of the pause event</param>
    /// <param name="sceneDuration">The duration of the scene in frames</param>
    /// <returns>The usable time in frames</returns>
    public double CalcUsableTime(string eventName, long sceneDuration)
    {
      // The extra frames in the scene beyond the director's length, which pause events can stretch
      // into; kept at zero or more.
      double diff = sceneDuration - this.Duration;
      if (diff < 0)
      {
        Log.Warning("In CalcUsableTime, the director is longer than product duration; the animations will not finish (Scene: {0}, Director: {1}, Scene Duration: {2}, Duration: {3}).",
          this.parentScene.GalvavikPath, this.Name, sceneDuration, this.Duration);
        diff = 0;
      }

      long defaultEventDuration = this.DefaultEventDuration;

      GalvavikDirectorEvent storyEvent = this.GetDirectorEvent(eventName);
      if (storyEvent == null) throw new KeyNotFoundException(String.Format(
        "Keyframe '{0}' not found in director '{1}' for Scene '{2}'. Cannot calculate usable time.", eventName, this.Name, this.parentScene.GalvavikPath));

      if (storyEvent.Type != GalvavikDirectorEvent.DirectorEventTypes.PAUSE_POINT)
        throw new ApplicationException(String.Format(
        "Keyframe '{0}' not of type PAUSE in director '{1}' for Scene '{2}'. Cannot calculate usable time.", eventName, this.Name, this.parentScene.GalvavikPath));

      // An event's usable length depends on the spare frames and the sum of all default event
      // durations.
      return storyEvent.Duration(defaultEventDuration, diff);
    }

    public double CalcAbsoluteTime(long position, long sceneDuration)
    {
      return CalcAbsoluteTime(position, sceneDuration, false);
    }
    /// <summary>
    /// Using the timeline from the director in this Galvavik Scene, this method calculates the
    /// time, in frames, from the beginning of the director to the given event position
    /// </summary>
    /// <param name="position">The actual position of the director event in frames</param>
    /// <param name="sceneDuration">The duration of the scene in frames</param>
    /// <param name="end">Whether to include the duration of an event at the given position</param>
    /// <returns>The absolute time, in frames</returns>
    public double CalcAbsoluteTime(long position, long sceneDuration, bool end)
    {
      double diff = sceneDuration - this.Duration;
      if (diff < 0)
      {
        Log.Warning("In CalcAbsoluteTime, the director is longer than product duration; the animations will not finish (Scene: {0}, Director: {1}, Scene Duration: {2}, Duration: {3}).",
          this.parentScene.GalvavikPath, this.Name, sceneDuration, this.Duration);
        diff = 0;
      }

      long defaultEventDuration = this.DefaultEventDuration;
      double time = 0;

      //Loop through each event in the director
      foreach (GalvavikDirectorEvent e in this.EventList)
      {
        // Adds the durations of every event before the position, plus the event at the position
        // when end is set. The result is the position plus accumulated pause time. For example, a
        // pause of 30 frames before position 60 gives 90.
        if (e.Position < position)
        {
          time += e.Duration(defaultEventDuration, diff);
        }
        else if (end && e.Position == position)
        {
          time += e.Duration(defaultEventDuration, diff);
        }
      }

      return time + position;
    }
    public double CalcEventTime(string eventName, long sceneDuration)
    {
      return CalcEventTime(eventName, sceneDuration, false);
    }
    /// <summary>
    /// Calculates the time of a specific event.  If the first event in the timeline starts
    /// at a nonzero position, this function will still return the right value of the given
    /// event position
    /// </summary>
    /// <param name="eventName">The event for which we want the time</param>
    /// <param name="sceneDuration">The duration of the scene in frames</param>
    /// <param name="end">Whether to include the duration of the event itself</param>
    /// <returns>The absolute time, in frames, of the event</returns>
    public double CalcEventTime(string eventName, long sceneDuration, bool end)
    {
      GalvavikDirectorEvent e = GetDirectorEvent(eventName);

      if (e == null) throw new KeyNotFoundException(String.Format(
        "Keyframe '{0}' not found in director '{1}' for Scene '{2}'. Cannot calculate usable time.", eventName, this.Name, this.parentScene.GalvavikPath));

      return CalcAbsoluteTime(e.Position, sceneDuration, end);
    }

    public List<GalvavikTimedCommand> ScheduleEvents(SELREFEN.Util.DateTimeFrames startTime, long sceneDuration, out GalvavikTimedCommand stopPoint)
    {
      List<GalvavikTimedCommand> events = new List<GalvavikTimedCommand>();

      foreach (GalvavikDirectorEvent e in eventList)
      {
        if (e.Type == GalvavikDirectorEvent.DirectorEventTypes.PAUSE_POINT)
        {
          double usableTime = this.CalcUsableTime(e.Name, sceneDuration);
          // Frames to seconds assumes 30 frames per second; AddEvent uses the same constant.
          double length = usableTime / 30;

          string cmd = String.Format("T{0} {1}*STAGE*DIRECTOR*{2}*KEY*${3}*PAUSE_LENGTH SET {4}",
            startTime.Time, this.parentScene.GalvavikPath, this.Name, e.Name, length);

          events.Add(new GalvavikTimedCommand(startTime, cmd));
        }
      }

      // A continue command is scheduled only when the timeline has exactly one event and it is a
      // stop. That command fires at the stop position counted back from the scene's end. For
      // example, a duration of 300 with the stop at 240 fires 60 frames after start.
      if (eventList.Count == 1 && eventList[0].Type == GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT)
      {
        // This is negative if the stop lies past the scene duration.
        long lengthInFrames = sceneDuration - eventList[0].Position;

        DateTimeFrames cmdTime = startTime.AddFrames(lengthInFrames);
        GalvavikTimedCommand cmd = new GalvavikTimedCommand(cmdTime, Continue("T" + cmdTime.Time));
        stopPoint = cmd;

        events.Add(stopPoint);
      }
      else
      {
        stopPoint = null;
      }

      return events;
    }

    public GalvavikTimedCommand ScheduleUpdateEvent(SELREFEN.Util.DateTimeFrames startTime, long sceneDuration)
    {
      if (eventList.Count == 1 && eventList[0].Type == GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT)
      {
        long lengthInFrames = sceneDuration - eventList[0].Position;

        DateTimeFrames cmdTime = startTime.AddFrames(lengthInFrames);
        return new GalvavikTimedCommand(cmdTime, Continue("T" + cmdTime.Time));
      }
      return null;
    }

    /// <summary>
    /// A null source gives an empty director with zero duration that is still added on the engine
    /// stage.
    /// </summary>
    public static GalvavikDirector CopyToScene(GalvavikDirector from, GalvavikScene newScene, string newDirectorName)
    {
      long duration = (from != null) ? from.Duration : 0;
      long startFrame = (from != null) ? from.startFrame : 0;

      GalvavikDirector newDirector = new GalvavikDirector(newDirectorName, duration, startFrame, newScene);
      string cmd = String.Format("{0}*STAGE ADD {1}", newScene.GalvavikPath, newDirectorName);

      // The director is created on the engine before events are added, because AddEvent addresses
      // it by name.
      GalvavikConnection.Instance().SendGenericCmd(cmd, newScene.ConnectionSessionId);

      if (from != null)
      {
        //Copy the events from this scene... but not their DataReferences
        foreach (GalvavikDirectorEvent srcEvt in from.EventList)
        {
          newDirector.AddEvent(srcEvt.Name, srcEvt.Type, srcEvt.Position, srcEvt.DefaultDuration);
        }
      }

      return newDirector;
    }

    public GalvavikDirectorEvent AddEvent(string name, GalvavikDirectorEvent.DirectorEventTypes type, long eventPosition, long duration)
    {
      // Unsupported types are neither sent to the engine nor recorded, and the caller gets null.
      if (type == GalvavikDirectorEvent.DirectorEventTypes.UNSUPPORTED_TYPE) return null;

      string cmd;
      string path;

      if (type == GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT)
      {
        cmd = String.Format("{0}*STAGE*DIRECTOR*{1} ADD {2} STOP", parentScene.GalvavikPath, Name, eventPosition / 30.0);
        path = GalvavikConnection.Instance().SendGenericCmd(cmd, parentScene.ConnectionSessionId);
      }
      else
      {
        cmd = String.Format("{0}*STAGE*DIRECTOR*{1} ADD {2} PAUSE", parentScene.GalvavikPath, Name, eventPosition / 30.0);
        // The engine returns the path of the new keyframe; later commands on the keyframe address
        // it through that path.
        path = GalvavikConnection.Instance().SendGenericCmd(cmd, parentScene.ConnectionSessionId);

        cmd = String.Format("{0}*PAUSE_LENGTH SET {1}", path, duration / 30.0);
        GalvavikConnection.Instance().SendGenericCmd(cmd, parentScene.ConnectionSessionId);
      }

      if (!String.IsNullOrEmpty(name))
      {
        cmd = String.Format("{0}*NAME SET {1}", path, name);
        GalvavikConnection.Instance().SendGenericCmd(cmd, parentScene.ConnectionSessionId);
      }

      GalvavikDirectorEvent evt = new GalvavikDirectorEvent(name, type, eventPosition, duration);
      eventList.Add(evt);

      return evt;
    }

    /// <summary>
    /// Creates a Galvavik command to transition from the start event to
    /// the end event in the given timeline
    /// </summary>
    /// <param name="cmdTimeString">The time string of the command to execute, prepended
    /// before the command</param>
    /// <param name="startEventName">The name of the event at which the animation starts</param>
    /// <param name="endEventName">The name of the event at which the animation ends</param>
    /// <returns>String of the full command to send to Galvavik</returns>
    public string PlaybackSection(string cmdTimeString, string startEventName, string endEventName)
    {
      string cmd = String.Format("{0} {1}*STAGE*DIRECTOR*{2} GOTO_TRIO ${3} ${4}",
        cmdTimeString, parentScene.GalvavikPath, Name, startEventName, endEventName);

      return cmd;
    }

    /// <summary>
    /// Creates a Galvavik command to Continue the current action
    /// </summary>
    /// <param name="cmdTimeString">The time string of the command to execute, prepended
    /// before the command</param>
    /// <returns>String of the full command to send to Galvavik</returns>
    public string Continue(string cmdTimeString)
    {
      string cmd = String.Format("{0} {1}*STAGE*DIRECTOR*{2} CONTINUE",
        cmdTimeString, parentScene.GalvavikPath, Name);

      return cmd;
    }

    /// <summary>
    /// Creates a Galvavik command to reset the playback to the beginning of the director
    /// timeline
    /// </summary>
    /// <param name="cmdTimeString">The time string of the command to execute, prepended
    /// before the command</param>
    /// <returns>String of the full command to send to Galvavik</returns>
    public string Reset(string cmdTimeString)
    {
      string cmd = String.Format("{0} {1}*STAGE*DIRECTOR*{2} SHOW 0.0",
        cmdTimeString, parentScene.GalvavikPath, Name);

      return cmd;
    }

    /// <summary>
    /// Given a container value, adds links the animation references in the containing
    /// timeline to the parentScene scenenode container with the provided ID
    /// </summary>
    /// <returns>String of the full command to send to Galvavik</returns>
    public string AddContainer(string id)
    {
      return String.Format("{0}*STAGE*DIRECTOR*{1}*OBJECT SET {2}", parentScene.GalvavikPath, Name, id);
    }

    public void CreateEvent(string name, string type, long time, long duration)
    {
      GalvavikDirectorEvent.DirectorEventTypes eventType;
      switch (type)
      {
        case "Stop":
          eventType = GalvavikDirectorEvent.DirectorEventTypes.STOP_POINT;
          // Stop points carry no duration, so any duration passed in is dropped.
          duration = 0;
          break;

        case "Pause":
          eventType = GalvavikDirectorEvent.DirectorEventTypes.PAUSE_POINT;
          break;

        default:
          eventType = GalvavikDirectorEvent.DirectorEventTypes.UNSUPPORTED_TYPE;
          duration = 0;
          break;
      }

      // Unlike AddEvent, this only records the event locally and sends nothing to the engine.
      if (eventType != GalvavikDirectorEvent.DirectorEventTypes.UNSUPPORTED_TYPE)
      {
        GalvavikDirectorEvent e = new GalvavikDirectorEvent(name, eventType, time, duration);

        this.eventList.Add(e);
      }
    }

    public void CreateAnimation(string path)
    {
      this.animList.Add(path);
    }

    public void CreateClip(int channel, long time, float clipStart, float clipEnd, string clipFilename)
    {
      this.soundList.Add(new DirectorSoundClip(channel, time, clipStart, clipEnd, clipFilename));
    }

    public class DirectorSoundClip : ICloneable
    {
      private int track;
      private long time;
      private double clipStart;
      private double clipEnd;
      private double clipVolume;
      private double clipBalance;
      private string clipFilename;

      public DirectorSoundClip(int track, long time, float clipStart, float clipEnd, string clipFilename)
      {
        this.track = track;
        this.time = time;
        this.clipStart = clipStart;
        this.clipEnd = clipEnd;
        this.clipFilename = clipFilename;
        // Volume and balance start at full volume and centre and cannot be changed afterwards.
        this.clipVolume = 1.0;
        this.clipBalance = 0.0;
      }

      #region ICloneable Members

      public object Clone()
      {
        // A shallow copy is enough because the fields are values and an immutable string.
        return this.MemberwiseClone();
      }

      #endregion

      public int Track { get { return track; } }
      public long Position { get { return time; } }
      public double ClipStart { get { return clipStart; } }
      public double ClipEnd { get { return clipEnd; } }
      public double ClipVolume { get { return clipVolume; } }
      public double ClipBalance { get { return clipBalance; } }
      public string ClipFilename { get { return clipFilename; } }
    }
  }
}
