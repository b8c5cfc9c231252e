// Stand-in for the native TSII video board library (a device): the tsii types that SELREFEN.Tsii
// (003) calls, in memory. Time codes come from the machine's UTC clock at 30 frames a second, with
// render time 2 seconds ahead of video time; waits are signalled when their time code comes. What
// the board is given is recorded in the folder named by the environment variable TSII_RECORD_DIR
// (default: <temp>/tsii): tsii.log, one line per call (switches, file loads, time and config
// updates), and offline-decoder.ts, every byte written to the offline decoder in order.
// TSII_FILE_PLAYER=true makes the board report a file player instead of the offline decoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace tsii
{
    public enum Mode : uint
    {
        Status = 0,
        Control = 1
    }

    public struct VideoTimeCode
    {
        public byte hour;
        public byte minute;
        public byte second;
        public byte frame;

        public override string ToString()
        {
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", hour, minute, second, frame);
        }
    }

    public struct PerformanceStats
    {
        public uint roundTripRenderTime;
        public uint idleTime;
        public uint timerTickResolution;
        public byte renderedFrameCount;
        public byte freeFrameCount;
        public VideoTimeCode renderTime;
        public VideoTimeCode videoTime;
    }

    public unsafe struct Board
    {
        const int FramesPerSecond = 30;
        const int PrerollSeconds = 2;
        const double Day = 86400000;
        static readonly object Sync = new object();
        static readonly Dictionary<IntPtr, Timer> Waits = new Dictionary<IntPtr, Timer>();
        static readonly IntPtr Version = Marshal.StringToHGlobalAnsi("tsii stand-in 1.0");
        static readonly IntPtr Health = Marshal.StringToHGlobalAnsi("OK");

        internal static T* New<T>() where T : unmanaged
        {
            T* ret = (T*)Marshal.AllocHGlobal(sizeof(T));
            *ret = default(T);
            return ret;
        }

        internal static void Record(string file, byte[] bytes)
        {
            string folder = Environment.GetEnvironmentVariable("TSII_RECORD_DIR") ?? Path.Combine(Path.GetTempPath(), "tsii");
            lock (Sync)
            {
                Directory.CreateDirectory(folder);
                using (var s = new FileStream(Path.Combine(folder, file), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    s.Write(bytes, 0, bytes.Length);
                }
            }
        }

        internal static void Log(string format, params object[] args)
        {
            Record("tsii.log", Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("HH:mm:ss.fff ") + string.Format(format, args) + Environment.NewLine));
        }

        public static void setPlatform(sbyte* name)
        {
            Log("setPlatform {0}", new string(name));
        }

        public static Board* Create(uint mode) { return New<Board>(); }

        public Blender* GetBlender(uint mode) { return New<Blender>(); }

        public Switcher* GetSwitcher(uint mode) { return New<Switcher>(); }

        public OfflineDecoder* GetOfflineDecoder(uint mode) { return New<OfflineDecoder>(); }

        public BoardInfo* GetBoardInfo() { return New<BoardInfo>(); }

        public FilePlayer* GetFilePlayer(Mode mode) { return New<FilePlayer>(); }

        static VideoTimeCode TimeCode(DateTime t)
        {
            return new VideoTimeCode { hour = (byte)t.Hour, minute = (byte)t.Minute, second = (byte)t.Second, frame = (byte)(t.Millisecond * FramesPerSecond / 1000) };
        }

        public void QueryTimeCode(VideoTimeCode* render, VideoTimeCode* current)
        {
            DateTime now = DateTime.UtcNow;
            *current = TimeCode(now);
            *render = TimeCode(now.AddSeconds(PrerollSeconds));
        }

        public void QueryPerformance(PerformanceStats* ps)
        {
            QueryTimeCode(&ps->renderTime, &ps->videoTime);
            ps->timerTickResolution = 1000 / FramesPerSecond;
        }

        /// <summary>
        /// Signals the event at the next time the given time code comes on the given source (1 is
        /// render time); a time code that has just passed comes again the next day.
        /// </summary>
        public void SignalAtTimeCode(VideoTimeCode tc, void* handle, uint source)
        {
            DateTime now = DateTime.UtcNow.AddSeconds(source == 1 ? PrerollSeconds : 0);
            double ms = (new TimeSpan(0, tc.hour, tc.minute, tc.second, tc.frame * 1000 / FramesPerSecond) - now.TimeOfDay).TotalMilliseconds;
            Wait((IntPtr)handle, ms - Math.Floor(ms / Day) * Day);
        }

        public void SignalInFrames(uint frames, void* handle, uint source)
        {
            Wait((IntPtr)handle, frames * 1000.0 / FramesPerSecond);
        }

        static void Wait(IntPtr handle, double ms)
        {
            lock (Waits)
            {
                Waits[handle] = new Timer(state =>
                {
                    lock (Waits)
                    {
                        if (!Waits.Remove(handle)) return;
                    }
                    new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = new SafeWaitHandle(handle, false) }.Set();
                }, null, (long)Math.Max(0, ms), Timeout.Infinite);
            }
        }

        public void CancelTimeCode(VideoTimeCode tc, void* handle, uint source)
        {
            lock (Waits)
            {
                Timer timer;
                if (Waits.TryGetValue((IntPtr)handle, out timer))
                {
                    timer.Dispose();
                    Waits.Remove((IntPtr)handle);
                }
            }
        }

        public void UpdateTime(uint time, bool isDst)
        {
            Log("UpdateTime {0:u} dst={1}", new DateTime(1970, 1, 1).AddSeconds(time), isDst);
        }

        public bool DownloadFirmware(sbyte* buff, uint offset, uint length)
        {
            Log("DownloadFirmware {0} offset={1} length={2}", new string(buff), offset, length);
            return true;
        }

        public bool UploadFirmware(sbyte* buff, uint offset, uint length)
        {
            Log("UploadFirmware {0} offset={1} length={2}", new string(buff), offset, length);
            return true;
        }

        public sbyte* GetFirmwareVersion() { return (sbyte*)Version; }

        public sbyte* GetHealth() { return (sbyte*)Health; }

        public void ListenForHealthEvents(void* handle)
        {
            Log("ListenForHealthEvents {0}", (IntPtr)handle);
        }

        public void PersistentConfigInit(sbyte* key, sbyte* value) { Log("PersistentConfigInit {0}={1}", new string(key), new string(value)); }

        public void PersistentConfigAdd(sbyte* key, sbyte* value) { Log("PersistentConfigAdd {0}={1}", new string(key), new string(value)); }

        public void PersistentConfigUpdate(sbyte* key, sbyte* value) { Log("PersistentConfigUpdate {0}={1}", new string(key), new string(value)); }

        public void PersistentConfigRemove(sbyte* key, sbyte* value) { Log("PersistentConfigRemove {0}={1}", new string(key), new string(value)); }

        public void PersistentConfigComplete() { Log("PersistentConfigComplete"); }
    }

    public struct Blender
    {
    }

    public struct BoardInfo
    {
        public bool useFilePlayer()
        {
            return Environment.GetEnvironmentVariable("TSII_FILE_PLAYER") == "true";
        }
    }

    public struct Switcher
    {
        static int currentProgram;

        public void SwitchInput(VideoTimeCode start, VideoTimeCode end, int input, uint videoPid, uint audioPid, int flags, uint id)
        {
            Board.Log("SwitchInput {0} to {1} input={2} vpid={3} apid={4} flags={5} id={6}", start, end, input, videoPid, audioPid, flags, id);
        }

        public void ForceSwitch(int input, uint videoPid, uint audioPid)
        {
            Board.Log("ForceSwitch input={0} vpid={1} apid={2}", input, videoPid, audioPid);
        }

        /// <summary>
        /// Returns 0 when the switch is made and -1 when the program is already the current one.
        /// </summary>
        public int SwitchProgram(int flags, VideoTimeCode time, int nielsenId, int programId)
        {
            Board.Log("SwitchProgram at {0} flags={1} nielsen={2} program={3}", time, flags, nielsenId, programId);
            return Interlocked.Exchange(ref currentProgram, programId) == programId ? -1 : 0;
        }
    }

    public unsafe struct OfflineDecoder
    {
        public void Write(byte* data, uint length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = data[i];
            }
            Board.Record("offline-decoder.ts", bytes);
        }
    }

    public unsafe struct FilePlayer
    {
        public void loadFile(sbyte* path, int fmt, int enc, int program, int flags, uint id)
        {
            Board.Log("loadFile {0} fmt={1} enc={2} program={3} flags={4} id={5}", new string(path), fmt, enc, program, flags, id);
        }
    }
}
