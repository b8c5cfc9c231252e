/*
 * Declares the enums and plain structs that the wrapper classes cast or reinterpret when calling
 * the native tsii layer. Each enum's explicit values are the integers the native calls receive.
 */
using System;

namespace SELREFEN.Tsii
{
    /// <summary>
    /// Cast to int by FilePlayer.loadFile: Unknown is -1 and Default is 0.
    /// </summary>
    public enum FilePlayerEnc : int
    {
        FilePlayerEnc_H264 = 2,
        FilePlayerEnc_Mpeg2 = 1,
        FilePlayerEnc_Default = 0,
        FilePlayerEnc_Unknown = -1
    }

    /// <summary>
    /// Not marked [Flags]; the FilePlayer overloads pass None (0) or UseId (1).
    /// </summary>
    public enum FilePlayerFlags : int
    {
        FilePlayerFlag_ = 2,
        FilePlayerFlag_UseId = 1,
        FilePlayerFlag_None = 0
    }

    public enum FilePlayerFmt : int
    {
        FilePlayerFmt_Hd = 3,
        FilePlayerFmt_Sd720 = 2,
        FilePlayerFmt_Sd704 = 1,
        FilePlayerFmt_Default = 0,
        FilePlayerFmt_Unknown = -1
    }

    public enum InputSource : int
    {
        Null = 0,
        OfflineDecoderFlush = 4,
        OfflineDecoder = 3,
        OnlineDecoder = 2,
        HdSdi = 1
    }

    /// <summary>
    /// Board.QueryPerformance passes a pointer to this struct as a tsii.PerformanceStats, so the
    /// native side reads the field order and sizes exactly as declared here.
    /// </summary>
    public struct PerformanceStats
    {
        public UInt32 roundTripRenderTime;
        public UInt32 idleTime;
        public UInt32 timerTickResolution;
        public Byte renderedFrameCount;
        public Byte freeFrameCount;
        public VideoTimeCode renderTime;
        public VideoTimeCode videoTime;
    }

    /// <summary>
    /// Cast to uint for board creation and for each Get* factory.
    /// </summary>
    public enum Permissions : int
    {
        Immediate = 3,
        Sink = 2,
        Control = 1,
        Status = 0
    }

    public enum SwitchInputFlags : int
    {
        SwitchInputFlag_ = 2,
        SwitchInputFlag_UseId = 1
    }

    /// <summary>
    /// Marked [Flags], so values combine with bitwise OR; None (0) sets no bit.
    /// </summary>
    [Flags]
    public enum SwitchProgramFlags : int
    {
        SwitchProgramFlag_CheckResultCode = 32,
        SwitchProgramFlag_CheckForBug75400 = 16,
        SwitchProgramFlag_ = 8,
        SwitchProgramFlag_Immediate = 4,
        SwitchProgramFlag_Broadcast = 2,
        SwitchProgramFlag_Nielsen = 1,
        SwitchProgramFlag_None = 0
    }

    /// <summary>
    /// Cast to uint when scheduling or cancelling board signals.
    /// </summary>
    public enum TimeSource : int
    {
        RenderTime = 1,
        VideoTime = 0
    }

    /// <summary>
    /// Four bytes, reinterpreted in place as tsii.VideoTimeCode; for example, 01:02:03 frame 4 is
    /// the bytes 1, 2, 3, 4.
    /// </summary>
    public struct VideoTimeCode
    {
        public Byte hour;
        public Byte minute;
        public Byte second;
        public Byte frame;
    }
}
