/*
 * Wraps another id factory so that every GetNext call made through this wrapper runs under a lock
 * on the wrapped factory. The wrapper also takes over disposal of that factory.
 */
using System;

namespace SELREFEN.Util.IdFactory
{
    /// <summary>
    ///     Creates a synchronized IIdFactory.  This is a Decorator Pattern class
    /// </summary>
    public class SynchedIdFactory : DisposableIdFactoryBase
    {
        [DisposableItem]
        private IIdFactory factory = null;

        public SynchedIdFactory(IIdFactory baseFactory)
        {
            factory = baseFactory;

            // The base factory must not be null, because its Name is read here.
            SetDetails("SynchedIdFactory({0})", baseFactory.Name);
        }

        protected override void DisposeManaged()
        {
            if ((factory != null) && (factory is IDisposable))
            {
                (factory as IDisposable).Dispose();
            }
        }

        public override uint GetNext()
        {
            lock (factory)
            {
                return factory.GetNext();
            }
        }
    }
}
