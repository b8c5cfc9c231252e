/*
 * Wraps the native file player that a Board hands out in control mode, and loads files into it.
 * The two shorter overloads both end in the six-argument loadFile. That overload converts the
 * format, encoding and flags enums to int and the path to an ANSI pointer.
 */
using System;
using System.Runtime.InteropServices;


namespace SELREFEN.Tsii
{
    public partial class FilePlayer : IDisposable
    {
        unsafe private tsii.FilePlayer* fp;

        unsafe public FilePlayer(Board b)
        {
            fp = b.GetFilePlayer();
        }

        private void ReleaseResources()
        {
        }

        public void loadFile(string filePath, FilePlayerFmt fmt, FilePlayerEnc enc, int bcstPgm)
        {
            // Plain load: flags 0 (FilePlayerFlag_None) and id 0.
            loadFile(filePath, fmt, enc, bcstPgm, 0, 0);
        }

        public void loadFileById(string filePath, FilePlayerFmt fmt, FilePlayerEnc enc, int bcstPgm, uint id)
        {
            // Sets FilePlayerFlag_UseId (1) so the id argument is flagged for use.
            loadFile(filePath, fmt, enc, bcstPgm, FilePlayerFlags.FilePlayerFlag_UseId, id);
        }

        public unsafe void loadFile(string filePath, FilePlayerFmt fmt, FilePlayerEnc enc, int bcstPgm, FilePlayerFlags flags, uint id)
        {
            fp->loadFile(Board.Ansi(filePath), ((int)fmt), ((int)enc), bcstPgm, ((int)flags), id);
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
