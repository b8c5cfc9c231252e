using System;

namespace SELREFEN.Util.IdFactory
{
    /// <summary>
    /// IdFactoryBase for factories that hold disposable resources; subclasses override
    /// DisposeManaged.
    /// </summary>
    public abstract class DisposableIdFactoryBase : IdFactoryBase, IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed) return;
            DisposeManaged();
            disposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeManaged() { }
    }
}
