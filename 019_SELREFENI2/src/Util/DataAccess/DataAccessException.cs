/*
 * Error raised by the data layer for undescribed types or keys.
 */
using System;

namespace SELREFEN.I2.Util.DataAccess
{
    public class DataAccessException : Exception
    {
        public DataAccessException(string message) : base(message) { }

        public DataAccessException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Formats the message with string.Format; a single Exception argument picks the
        /// inner-exception overload instead.
        /// </summary>
        public DataAccessException(string format, params object[] args) : base(string.Format(format, args)) { }
    }
}
