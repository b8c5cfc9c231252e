/*
 * Contract for a disposable source that is read in sequential chunks into a caller's byte buffer,
 * with totals for all data and for what remains unread.
 */
using System;

using System.Xml.Serialization;

namespace SELREFEN.Util.DataProvider
{
    public interface IDataProvider : IDisposable
    {
        [XmlIgnore]
        UInt32 Count                // Total character count
        {
            get;
        }

        [XmlIgnore]
        UInt32 CountRemaining
        {
            get;
        }

        void Start();

        void GetNextBytes(ref byte[] buf, UInt32 pos, UInt32 count);
    }
}
