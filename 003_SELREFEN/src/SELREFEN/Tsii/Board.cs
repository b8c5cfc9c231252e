/*
 * Wraps the native board, the root from which the other wrappers in this namespace get their
 * native pointers. The constructor creates the board with a Permissions value, and the internal
 * Get* methods pass such values down to hand out blender, switcher, offline decoder, board info
 * and file player pointers. Public methods forward time-code queries, signal scheduling, firmware
 * transfer, health reporting and persistent configuration. Enums are converted to uint on the way,
 * and strings become ANSI char pointers through Ansi. setPlatform is static and needs no board
 * instance.
 */
using System;
using System.Runtime.InteropServices;

namespace SELREFEN.Tsii
{
    public class Board : IDisposable
    {
        /// <summary>
        /// Pointer from tsii.Board.Create; every instance method dereferences it without a null
        /// check.
        /// </summary>
        unsafe private tsii.Board* _board;

        unsafe public Board(Permissions p)
        {
            // Permissions is an int enum, so Control (1) arrives as 1u.
            _board = tsii.Board.Create(((uint)p));
        }

        /// <summary>
        /// Copies the string into unmanaged memory with StringToHGlobalAnsi, the same conversion
        /// Ansi performs, and hands that pointer to the native static call.
        /// </summary>
        public static unsafe void setPlatform(string plat)
        {
            sbyte* str;
            IntPtr ptr = Marshal.StringToHGlobalAnsi(plat);
            str = (sbyte*)ptr.ToPointer();

            tsii.Board.setPlatform(str);
        }

        /// <summary>
        /// Strings reach the native calls as ANSI char pointers, copied as setPlatform does.
        /// </summary>
        internal static unsafe sbyte* Ansi(string s)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(s).ToPointer();
        }

        /// <summary>
        /// Both refs are pinned for the call so the native side can write through the two pointers.
        /// Each managed VideoTimeCode is read as a tsii.VideoTimeCode, which relies on the two
        /// layouts matching.
        /// </summary>
        public unsafe void QueryTimeCode(ref VideoTimeCode galvavikTimeCode, ref VideoTimeCode currentTimeCode)
        {
            fixed (VideoTimeCode* render = &galvavikTimeCode, current = &currentTimeCode)
            {
                _board->QueryTimeCode((tsii.VideoTimeCode*)render, (tsii.VideoTimeCode*)current);
            }
        }

        /// <summary>
        /// The native call receives a pointer into ps, so anything it writes there is visible in ps
        /// after return.
        /// </summary>
        public unsafe void QueryPerformance(ref PerformanceStats ps)
        {
            fixed (PerformanceStats* stats = &ps)
            {
                _board->QueryPerformance((tsii.PerformanceStats*)stats);
            }
        }

        /// <summary>
        /// tc is a by-value local, so its address needs no fixed; its four bytes are reread as a
        /// tsii.VideoTimeCode and passed by value. tSrc goes as its number: VideoTime 0, RenderTime
        /// 1.
        /// </summary>
        public unsafe void SignalAtTimeCode(VideoTimeCode tc, IntPtr handle, TimeSource tSrc)
        {
            _board->SignalAtTimeCode(*(tsii.VideoTimeCode*)&tc, handle.ToPointer(), ((uint)tSrc));
        }

        /// <summary>
        /// Like SignalAtTimeCode, but it takes a frame count instead of an absolute time code.
        /// </summary>
        public unsafe void SignalInFrames(uint frames, IntPtr handle, TimeSource tSrc)
        {
            _board->SignalInFrames(frames, handle.ToPointer(), ((uint)tSrc));
        }

        /// <summary>
        /// Takes the same arguments as SignalAtTimeCode, converted the same way.
        /// </summary>
        public unsafe void CancelTimeCode(VideoTimeCode tc, IntPtr handle, TimeSource tSrc)
        {
            _board->CancelTimeCode(*(tsii.VideoTimeCode*)&tc, handle.ToPointer(), ((uint)tSrc));
        }

        public unsafe void UpdateTime(uint currTime, bool isDst)
        {
            _board->UpdateTime(currTime, isDst);
        }

        /// <summary>
        /// The buffer is a string converted to ANSI, one byte per character in the system code
        /// page. Offset and length pass through unchanged.
        /// </summary>
        public unsafe bool DownloadFirmware(string buff, uint offset, uint length)
        {
            return _board->DownloadFirmware(Ansi(buff), offset, length);
        }

        public unsafe bool UploadFirmware(string buff, uint offset, uint length)
        {
            return _board->UploadFirmware(Ansi(buff), offset, length);
        }

        /// <summary>
        /// Builds a managed string from the returned sbyte pointer by copying bytes up to the first
        /// zero byte.
        /// </summary>
        public unsafe string GetFirmwareVersion()
        {
            return new string(_board->GetFirmwareVersion());
        }

        public unsafe string GetHealth()
        {
            return new string(_board->GetHealth());
        }

        public unsafe void ListenForHealthEvents(IntPtr handle)
        {
            _board->ListenForHealthEvents(handle.ToPointer());
        }

        /// <summary>
        /// Init, Add, Update and Remove each pass a key and a value as ANSI pointers, and
        /// PersistentConfigComplete passes none. Nothing here enforces an order among these calls.
        /// </summary>
        public unsafe void PersistentConfigInit(string key, string value)
        {
            _board->PersistentConfigInit(Ansi(key), Ansi(value));
        }

        public unsafe void PersistentConfigAdd(string key, string value)
        {
            _board->PersistentConfigAdd(Ansi(key), Ansi(value));
        }

        public unsafe void PersistentConfigUpdate(string key, string value)
        {
            _board->PersistentConfigUpdate(Ansi(key), Ansi(value));
        }

        public unsafe void PersistentConfigRemove(string key, string value)
        {
            _board->PersistentConfigRemove(Ansi(key), Ansi(value));
        }

        public unsafe void PersistentConfigComplete()
        {
            _board->PersistentConfigComplete();
        }

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Internal factories used by the wrapper constructors; each returns the raw native
        /// pointer, which the caller stores.
        /// </summary>
        internal unsafe tsii.Blender* GetBlender(Permissions p)
        {
            return _board->GetBlender(((uint)p));
        }

        internal unsafe tsii.Switcher* GetSwitcher(Permissions p)
        {
            return _board->GetSwitcher(((uint)p));
        }

        internal unsafe tsii.OfflineDecoder* GetOfflineDecoder(Permissions p)
        {
            return _board->GetOfflineDecoder(((uint)p));
        }

        internal unsafe tsii.BoardInfo* GetBoardInfo()
        {
            return _board->GetBoardInfo();
        }

        /// <summary>
        /// Unlike the other factories, this one takes no permission and always requests
        /// tsii.Mode.Control.
        /// </summary>
        internal unsafe tsii.FilePlayer* GetFilePlayer()
        {
            return _board->GetFilePlayer(tsii.Mode.Control);
        }

        /// <summary>
        /// Same dispose pattern as the other wrappers; only disposing true reaches
        /// ReleaseResources.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
                return;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
