/*
 * Implements the dispose pattern once per instance. Dispose and the finalizer both go through
 * DoDispose, which runs the virtual Dispose(bool) at most once. Subclasses override DisposeManaged
 * and DisposeUnmanaged rather than the pattern itself.
 */
using System;

namespace SELREFEN.Util
{
    public class Disposable : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// The finalizer passes false, so only DisposeUnmanaged runs, because managed objects may
        /// already have been finalized.
        /// </summary>
        ~Disposable()
        {
            DoDispose(false);
        }

        public void Dispose()
        {
            DoDispose(true);
            GC.SuppressFinalize(this);
        }

        private bool Disposed
        {
            get
            {
                return disposed;
            }
        }

        public void AssertNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(null);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            DisposeUnmanaged();
        }

        protected virtual void DisposeManaged() { }

        protected virtual void DisposeUnmanaged() { }

        private void DoDispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            Dispose(disposing);
            disposed = true;
        }
    }
}
