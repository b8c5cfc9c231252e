/*
 * Wraps a native blender taken from a Board and exposes three raw byte buffers (video, audio and
 * data), each paired with a UInt32 size. The constructor asks the board for the blender pointer
 * with the requested permission. The buffer pointers and sizes are published as read-only
 * properties over private fields.
 */
using System;
using System.Runtime.InteropServices;


namespace SELREFEN.Tsii
{
    public class Blender : IDisposable
    {
        /// <summary>
        /// Raw pointer returned by Board.GetBlender for the constructor's permission, stored
        /// without a null check.
        /// </summary>
        unsafe private tsii.Blender* _blender;

        unsafe private byte* videoPtr;
        unsafe private byte* audioPtr;
        unsafe private byte* dataPtr;

        private UInt32 videoPtrSize;
        private UInt32 audioPtrSize;
        private UInt32 dataPtrSize;

        unsafe public Blender(Board b, Permissions p)
        {
            _blender = b.GetBlender(p);
        }

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Same address as VideoPtrX, wrapped in an IntPtr so callers without unsafe code can pass
        /// it on, for example to Marshal.Copy together with VideoPtrSize.
        /// </summary>
        public unsafe IntPtr VideoPtr
        {
            get
            {
                return new IntPtr((void*)(videoPtr));
            }
        }

        public unsafe byte* VideoPtrX
        {
            get
            {
                return videoPtr;
            }
        }

        public UInt32 VideoPtrSize
        {
            get
            {
                return videoPtrSize;
            }
        }

        public unsafe byte* AudioPtr
        {
            get
            {
                return audioPtr;
            }
        }

        public UInt32 AudioPtrSize
        {
            get
            {
                return audioPtrSize;
            }
        }

        public unsafe byte* DataPtr
        {
            get
            {
                return dataPtr;
            }
        }

        public UInt32 DataPtrSize
        {
            get
            {
                return dataPtrSize;
            }
        }

        /// <summary>
        /// ReleaseResources runs only on the managed path (disposing true); a call with false does
        /// nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
                return;
            }
        }

        /// <summary>
        /// The class declares no finalizer, so SuppressFinalize matters only for a derived type
        /// that adds one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
