/*
 * Hands out consecutive unsigned ids, starting from a chosen value that defaults to 1.
 */
using System.Collections.Concurrent;

namespace SELREFEN.Util.IdFactory
{
    public class SimpleIdFactory : IdFactoryBase
    {
        private uint current = 0;

        public SimpleIdFactory() : this(1) { }

        public SimpleIdFactory(uint initialValue)
        {
            current = initialValue;
            SetDetails("SimpleIdFactory({0})", initialValue);
        }

        public override uint GetNext()
        {
            // Post-increment returns the current value first, so new SimpleIdFactory(5) yields 5,
            // 6, 7.
            return current++;
        }
    }
}
