/*
 * Wraps the board-info pointer obtained from a Board and exposes a single query, useFilePlayer,
 * which is answered by the native object.
 */
using System;
using System.Runtime.InteropServices;

namespace SELREFEN.Tsii
{
    public class BoardInfo : IDisposable
    {
        /// <summary>
        /// Internal rather than private, so other types in the assembly can reach the native
        /// pointer directly.
        /// </summary>
        unsafe internal tsii.BoardInfo* bi;

        unsafe public BoardInfo(Board b)
        {
            bi = b.GetBoardInfo();
        }

        public unsafe bool useFilePlayer()
        {
            return bi->useFilePlayer();
        }

        private void ReleaseResources()
        {
        }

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
