/*
 * Tracks load records for presentations in one list kept in JobContext.QueueProperties under
 * LoadProps, so every LoadInfo using the same context shares it. SaveLoadProperties drops records
 * older than 30 minutes, measured against UTC, and appends this one. SetupInputSwitch later finds
 * the record with the same PresentationId. If that record is Valid, it splits a show-time string
 * and the record's frame-count Duration and passes both to DataPumpInterface.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util
{
    public class LoadInfo
    {
        /// <summary>
        /// Frames per second used to split Duration into whole seconds and leftover frames.
        /// </summary>
        const int FPS = 30;
        public string PresentationId;
        public DateTime Time;
        public int Duration;
        public bool Valid;

        public static string LOAD_PROPS = "LoadProps";
        internal void SaveLoadProperties(JobContext context)
        {
            List<LoadInfo> list = GetLoadInfo(context);
            // Pruning compares Time with DateTime.UtcNow, so Time must be set in UTC for the
            // 30-minute window to hold.
            list.RemoveAll(lp => lp.Time < DateTime.UtcNow - TimeSpan.FromMinutes(30));
            list.Add(this);
        }
        public void SetupInputSwitch(JobContext context, string starttimeframes)
        {
            List<LoadInfo> list = GetLoadInfo(context);
            if (list == null)
                return;
            // Find returns the first match, so when several records share an id, the oldest one
            // that survived pruning is used.
            LoadInfo info = list.Find(lp => lp.PresentationId == PresentationId);
            if (info == null)
                return;
            if (info.Valid)
            {
                
                string showtime = "";
                int framedelay;
                string[] timeframesplit = starttimeframes.Split(':');
                if (timeframesplit.Length <= 0)
                {
                    Log.Error("StartTimeFrames was invalid: {0}, cannot setup input switch for DataPump", starttimeframes);
                    return;
                }
                // "10:00:00" has three parts and is used whole, with no frame delay; "10:00:00:15"
                // gives the show time "10:00:00" and a frame delay of 15.
                if (timeframesplit.Length == 3)
                {
                    showtime = timeframesplit.Take(timeframesplit.Length).Aggregate((time, next) => { return time + ":" + next; });
                    framedelay = 0;
                }
                else
                {
                    showtime = timeframesplit.Take(timeframesplit.Length - 1).Aggregate((time, next) => { return time + ":" + next; });
                    // Convert.ToInt32 throws if the last part is not a number, and that exception
                    // leaves this method.
                    framedelay = Convert.ToInt32(timeframesplit.Last());
                }

                Duration = info.Duration;
                // A stored Duration of 95 frames gives 3 seconds and 5 frames.
                int seconds = Duration / FPS;
                int frames = Duration % FPS;
                DataPumpInterface dpInterface = new DataPumpInterface();
                Log.Info("Setting up Input Switch: {0}:{1}; Duration: {2}s {3}f, PresentationId={4}", showtime, framedelay, seconds, frames, PresentationId);
                dpInterface.SetupInputSwitch(context, showtime, framedelay, seconds, frames, PresentationId, -1, -1);
            }
            else
            {
                Log.Warning("No movie to run, invalid movie file.");
            }
        }
        List<LoadInfo> GetLoadInfo(JobContext context)
        {
            List<LoadInfo> loadProps = null;
            object props = null;
            // The cast assumes the queue property under LoadProps was stored by this class as a
            // List<LoadInfo>; any other type throws InvalidCastException.
            if (context.QueueProperties.TryGetValue(LOAD_PROPS, out props))
                loadProps = (List<LoadInfo>)props;
            else
            {
                loadProps = new List<LoadInfo>();
                // Storing the new list in the context lets later calls in the same queue add to it
                // and find its records.
                context.QueueProperties[LOAD_PROPS] = loadProps;
            }
            return loadProps;
        }
    }
}
