/*
 * Wraps a native offline decoder obtained from a Board with a given permission, and passes managed
 * byte arrays to it.
 */
using System;
using System.Runtime.InteropServices;


namespace SELREFEN.Tsii
{
    public class OfflineDecoder : IDisposable
    {
        unsafe private tsii.OfflineDecoder* _decoder;

        unsafe public OfflineDecoder(Board b, Permissions p)
        {
            _decoder = b.GetOfflineDecoder(p);
        }

        /// <summary>
        /// Hands the whole buffer to the native decoder in one write.
        /// </summary>
        public unsafe void Write(byte[] data)
        {
            // Pinning stops the array from moving during the native call. An empty array gives a
            // null pointer with length 0; a null array also gives a null pointer, but data.Length
            // then throws NullReferenceException.
            fixed (byte* bytes = data)
            {
                _decoder->Write(bytes, (uint)data.Length);
            }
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
