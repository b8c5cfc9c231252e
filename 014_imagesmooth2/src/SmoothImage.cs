/*
 * Wraps a natively created smoothing object. Each constructor copies the caller's pixel buffer
 * into unmanaged memory and passes a pointer to that copy, along with the size and filter
 * settings, to Module1.createSmoothImage, keeping the returned handle. ProcessImage and both
 * precipitation queries hand that handle back to Module1, so they need a constructed, undisposed
 * instance. Dispose or the finalizer frees the copy and destroys the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace imagesmooth2
{
    /// <summary>
    /// Members are cast to Int32 for the native calls, so None is 0, Rain 1, Mix 2, Snow 3 and
    /// Total 4.
    /// </summary>
    public enum PrecipitationTypes
    {
        None,
        Rain,
        Mix,
        Snow,
        Total
    }

    public unsafe class SmoothImage : IDisposable
    {
        private unsafe Smooth_Image* smoothImage;
        /// <summary>
        /// Unmanaged copy of the constructor's input buffer, the memory whose address the native
        /// constructor receives.
        /// </summary>
        private IntPtr ptr;

        public unsafe SmoothImage(Int32[] workingBuffer, Int16 imagewidth, Int16 imageheight, Int16 radius, Int16 scale, float round, Int16 dropShadow, Int16 gaussian, [MarshalAs(UnmanagedType.U1)] bool useAltColors)
        {
            // Four bytes per Int32, so a 100-element array allocates 400 bytes before all elements
            // are copied in.
            ptr = Marshal.AllocHGlobal(workingBuffer.Length * 4);
            Marshal.Copy(workingBuffer, 0, ptr, workingBuffer.Length);
            byte* pbuf = (byte*)ptr.ToPointer();
            smoothImage = Module1.createSmoothImage(pbuf, imagewidth, imageheight, radius, scale, round, dropShadow, gaussian, useAltColors);
        }

        public unsafe SmoothImage(Byte[] workingBuffer, Int16 imagewidth, Int16 imageheight, Int16 radius, Int16 scale, float round, Int16 dropShadow, Int16 gaussian, [MarshalAs(UnmanagedType.U1)] bool useAltColors)
        {
            // One byte per element here, unlike the Int32 overload.
            ptr = Marshal.AllocHGlobal(workingBuffer.Length);
            Marshal.Copy(workingBuffer, 0, ptr, workingBuffer.Length);
            byte* pbuf = (byte*)ptr.ToPointer();
            smoothImage = Module1.createSmoothImage(pbuf, imagewidth, imageheight, radius, scale, round, dropShadow, gaussian, useAltColors);
        }


        ~SmoothImage()
        {
            Marshal.FreeHGlobal(ptr);
            ptr = IntPtr.Zero;
            Module1.destroySmoothImage(smoothImage);
        }

        private unsafe void ReleaseImage()
        {
            Marshal.FreeHGlobal(ptr);
            ptr = IntPtr.Zero;
            Module1.destroySmoothImage(smoothImage);
        }

        /// <summary>
        /// The native pointer is returned as is; nothing is copied on the managed side.
        /// </summary>
        public unsafe byte* ProcessImage()
        {
            return Module1.processSmoothImage(smoothImage);
        }

        public unsafe UInt32 GetPrecipitationScore(PrecipitationTypes type)
        {
            return Module1.GetNWSFromAvgRGBA(smoothImage, (Int32)type);
        }

        public unsafe UInt32 GetPrecipitationDensity(PrecipitationTypes type)
        {
            return Module1.GetRawRGBAFromAvgRGBA(smoothImage, (Int32)type);
        }

        /// <summary>
        /// Static and needs no instance; passes Module1's color-value pointer to loadColorValues
        /// and returns its result.
        /// </summary>
        public static unsafe Int32 loadColorValuesIfChanged()
        {
            void* rtn = Module1.getFendadorColorValues();
            return Module1.loadColorValues(rtn);
        }

        #region IDisposable Overrides

        /// <summary>
        /// After the disposing branch, both fields are cleared, so a repeated Dispose frees
        /// nothing: FreeHGlobal ignores IntPtr.Zero and the null check skips destroy.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
                if (smoothImage != null)
                    Module1.destroySmoothImage(smoothImage);
                smoothImage = null;
            }
            else
            {
                // free unmanaged memory
                ReleaseImage();
            }
        }
        #endregion
        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from releasing the buffer and handle a second time.
            GC.SuppressFinalize(this);
        }
    }
}
