using System;

namespace SELREFEN.Util.Task
{
    /// <summary>
    /// A task that is disposed when it has stopped (TaskManager does that): its members marked
    /// [DisposableItem] are disposed, then DisposeManaged runs.
    /// </summary>
    public abstract class DisposableAbstractTask : AbstractTask, IDisposable
    {
        private bool disposed;

        ~DisposableAbstractTask()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                DisposableHelper.DisposeOfManagedDisposableItems(this);
                DisposeManaged();
            }
            disposed = true;
        }

        protected virtual void DisposeManaged() { }
    }
}
