using System;

namespace SELREFEN.Util.IdFactory
{
    /// <summary>
    ///     Generates a sequence of random ids.  With the same seed value the
    ///     sequence repeats in exactly the same order.
    /// </summary>
    public class RandomIdFactory : IdFactoryBase
    {
        private Random rand;

        public RandomIdFactory()
        {
            rand = new Random();
            SetDetails("RandomIdFactory()");
        }
        public RandomIdFactory(int seadValue)
        {
            rand = new Random(seadValue);
            SetDetails("RandomIdFactory({0})", seadValue);
        }

        /// <remarks> This operation is not thread safe.</remarks>
        public override uint GetNext()
        {
            // Random.Next returns a non-negative int, so ids fall in 0 to 2147483646 and the top
            // bit is never set.
            return (uint)rand.Next();
        }

    }
}
