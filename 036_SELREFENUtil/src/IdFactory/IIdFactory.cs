/*
 * Contract for describable sources of successive unsigned 32-bit ids.
 */
using System;

namespace SELREFEN.Util.IdFactory
{
    public interface IIdFactory : IDescribable
    {
        UInt32 GetNext();
    }
}
