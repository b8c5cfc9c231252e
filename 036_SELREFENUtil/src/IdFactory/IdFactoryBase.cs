namespace SELREFEN.Util.IdFactory
{
    /// <summary>
    ///     This is an abstract base class that provides the IIdFactory basic
    ///     implementation.  This should only be used if you are subclassing.
    /// </summary>
    public abstract class IdFactoryBase : Describable, IIdFactory
    {
        /// <remarks> This operation is not thread safe.</remarks>
        public abstract uint GetNext();
    }
}
