using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.Galvavik
{
    /// <summary>
    /// A playlist window: a layer of the engine (its id) that shows its scene sequence one scene
    /// after another. Load loads every scene, Run schedules the whole sequence as timed commands
    /// and the clearing of the layer at the window's end time, Update hands new data to the scenes
    /// on air, Clear empties the layer now or at a time.
    /// </summary>
    public class GalvavikWindow : Window
    {
        /// <summary>
        /// The engine's command number of the clear that Clear(cmdTime) scheduled.
        /// </summary>
        private string pendingClear;

        public GalvavikWindow(string id, string transition, string scrollWindow, bool immediateReplace)
            : base(id, transition, scrollWindow, immediateReplace)
        {
        }

        /// <summary>
        /// Windows are equal when they show the same scenes (ids and paths) for the same durations
        /// in the same order, so that one can take the other's data on air.
        /// </summary>
        public static bool operator ==(GalvavikWindow w1, GalvavikWindow w2)
        {
            if (Object.ReferenceEquals(w1, w2))
                return true;
            if (((object)w1 == null) || ((object)w2 == null))
                return false;
            if (w1.Id != w2.Id || w1.SceneSequence.Count != w2.SceneSequence.Count)
                return false;
            for (int i = 0; i < w1.SceneSequence.Count; i++)
            {
                SceneRef s1 = w1.SceneSequence[i];
                SceneRef s2 = w2.SceneSequence[i];
                if (s1.Id != s2.Id || s1.Duration != s2.Duration || w1.GetScene(s1.Id).ScenePath != w2.GetScene(s2.Id).ScenePath)
                    return false;
            }
            return true;
        }

        public static bool operator !=(GalvavikWindow w1, GalvavikWindow w2)
        {
            return !(w1 == w2);
        }

        public override bool Equals(object o)
        {
            return this == (o as GalvavikWindow);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Frames of the first scene that its playlist scrollers hide at the start.
        /// </summary>
        public long InitialHiddenFrames
        {
            get { return SceneSequence.Count == 0 ? 0 : SceneOf(SceneSequence[0]).ExtraDelayFrames; }
        }

        /// <summary>
        /// A scene that fails to load is logged and left out; AllLoaded then stays false.
        /// </summary>
        public override void Load()
        {
            bool allLoaded = true;
            foreach (SceneRef r in SceneSequence)
            {
                GalvavikScene scene = SceneOf(r);
                try
                {
                    scene.Load();
                }
                catch (EngineConnectionException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    allLoaded = false;
                    Log.Error("Error loading scene {0} ({1}) in window {2}. Reason: {3}", r.Id, scene.ScenePath, Id, e);
                }
            }
            AllLoaded = allLoaded;
        }

        public override void Run(DateTimeFrames startTime, long startDelay)
        {
            Log.Info("Window {0}: {1} scenes from {2} to {3}", Id, SceneSequence.Count, startTime, EndTime);
            List<GalvavikTimedCommand> cmds = ((GalvavikPlaylist)ParentPlaylist).InitialTimedCommands;
            DateTimeFrames sceneStart = startTime;
            foreach (SceneRef r in SceneSequence)
            {
                GalvavikScene scene = SceneOf(r);
                if (scene.isLoaded)
                    cmds.AddRange(scene.Schedule(sceneStart));
                sceneStart = sceneStart.AddFrames(r.Duration);
            }
            cmds.Add(ClearCommand(EndTime));
        }

        public override void Update(DateTimeFrames startTime, Window w)
        {
            foreach (SceneRef r in SceneSequence)
            {
                SceneOf(r).Update((GalvavikScene)w.GetScene(r.Id), ImmediateReplace);
            }
        }

        public override void Unload()
        {
            ClearCallbackTimer();
            foreach (SceneRef r in SceneSequence)
            {
                SceneOf(r).Unload();
            }
        }

        public override void Clear()
        {
            GalvavikConnection.Instance().SendGenericCmd(string.Format("RENDERER*{0}*OBJECT SET", Id), ConnectionSessionId);
        }

        public override void Clear(DateTimeFrames cmdTime)
        {
            CancelPendingClear();
            string response = GalvavikConnection.Instance().SendTimedCmd(ClearCommand(cmdTime), ConnectionSessionId);
            pendingClear = Regex.Match(response, @"^T\d+:\d+:\d+:\d+ +(?<cmdNumber>\d*)").Groups["cmdNumber"].Value;
        }

        public override void CancelPendingClear()
        {
            if (!String.IsNullOrEmpty(pendingClear))
            {
                ((GalvavikPlaylist)ParentPlaylist).CancelTimedCmd(pendingClear);
            }
            pendingClear = null;
        }

        /// <summary>
        /// Forgets what the engine had of this window, after the link to it was lost.
        /// </summary>
        public override void Reset()
        {
            ClearCallbackTimer();
            pendingClear = null;
            AllLoaded = false;
            foreach (SceneRef r in SceneSequence)
            {
                SceneOf(r).Reset();
            }
        }

        private GalvavikScene SceneOf(SceneRef r)
        {
            return (GalvavikScene)GetScene(r.Id);
        }

        private GalvavikTimedCommand ClearCommand(DateTimeFrames cmdTime)
        {
            return new GalvavikTimedCommand(cmdTime, string.Format("T{0} RENDERER*{1}*OBJECT SET", cmdTime.Time, Id));
        }
    }
}
