/*
 * Serves a string as an IDataProvider, reading it forward from an offset that Start resets to
 * zero.
 */
using System.Text;
using System.Xml.Serialization;

using System.Data;
using System.Data.SqlClient;

using SELREFEN.Util.Logging;

namespace SELREFEN.Util.DataProvider
{
    public class StringDataProvider : Disposable, IDataProvider
    {        
        private string s;
        private uint offset = 0;

        #region Constructors

        public StringDataProvider(string s)
        {
            this.s = s;
        }

        #endregion

        #region IDataProvider Implementation

        public uint Count
        {
            get { return (uint)s.Length; }
        }

        public uint CountRemaining
        {
            get { return ((uint)s.Length - offset); }
        }

        public void Start()
        {
            offset = 0;
        }

        public void GetNextBytes(ref byte [] buf, uint pos, uint count)
        {
            // ISO-8859-1 writes one byte per character, so count means both characters read and
            // bytes written; reading 4 from a 10-character string moves offset to 4 and leaves
            // CountRemaining at 6.
            Encoding encoding = Encoding.GetEncoding("iso-8859-1");            
            encoding.GetBytes(this.s, (int)this.offset, (int)count, buf, (int)pos);
            this.offset += count;
        }

        #endregion

    }
}
