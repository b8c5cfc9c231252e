using System;
using System.Runtime.InteropServices;


namespace SELREFEN.Tsii
{
    public class OfflineDecoder : IDisposable
    {
        unsafe private tsii.OfflineDecoder* _decoder;

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Dispose(true) only calls ReleaseResources. Dispose(false) returns without doing
        /// anything.
        /// </summary>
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
