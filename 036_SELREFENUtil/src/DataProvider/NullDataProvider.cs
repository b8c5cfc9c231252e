/*
 * Data provider that reports zero items in total and remaining, and does nothing on Start or
 * GetNextBytes, leaving the caller's buffer unchanged.
 */
namespace SELREFEN.Util.DataProvider
{
    public class NullDataProvider : Disposable, IDataProvider
    {
        #region IDataProvider Members

        public uint Count { get { return 0; } }
        public uint CountRemaining { get { return 0; } }

        public void Start() { }

        public void GetNextBytes(ref byte[] buf, uint pos, uint count) { }

        #endregion

    }
}
