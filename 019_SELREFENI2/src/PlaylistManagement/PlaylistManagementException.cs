/*
 * Error raised when a window's playlist cannot be built.
 */
using System;

namespace SELREFEN.I2.PlaylistManagement
{
    public class PlaylistManagementException : Exception
    {
        public PlaylistManagementException(string message) : base(message) { }
    }
}
