using System;
using System.Runtime.InteropServices;

namespace SELREFEN.Tsii
{
    /// <summary>
    /// Wraps a native board. The other wrappers get their native blender, switcher, decoder, info
    /// and player through its internal Get methods.
    /// </summary>
    public class Board : IDisposable
    {
        unsafe private tsii.Board* _board;

        public static unsafe void setPlatform(string plat)
        {
            sbyte* str;
            // The name is copied into unmanaged memory as ANSI, because the native call takes a
            // char pointer.
            IntPtr ptr = Marshal.StringToHGlobalAnsi(plat);
            str = (sbyte*)ptr.ToPointer();

            tsii.Board.setPlatform(str);
        }

        private void ReleaseResources()
        {
        }

        internal unsafe tsii.Blender* GetBlender(Permissions p)
        {
            // Permissions reach the native call as plain integers: Status 0, Control 1.
            tsii.Blender* ret = _board->GetBlender(((uint)p));
            return ret;
        }

        internal unsafe tsii.Switcher* GetSwitcher(Permissions p)
        {
            tsii.Switcher* ret = _board->GetSwitcher(((uint)p));
            return ret;
        }

        internal unsafe tsii.OfflineDecoder* GetOfflineDecoder(Permissions p)
        {
            tsii.OfflineDecoder* ret = _board->GetOfflineDecoder(((uint)p));
            return ret;
        }

        internal unsafe tsii.BoardInfo* GetBoardInfo()
        {
            tsii.BoardInfo* ret = _board->GetBoardInfo();
            return ret;
        }

        internal unsafe tsii.FilePlayer* GetFilePlayer()
        {
            // The file player is always requested in control mode. No permissions argument applies
            // here.
            tsii.FilePlayer* ret = _board->GetFilePlayer(tsii.Mode.Control);
            return ret;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
        {
            if (b)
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
