/*
 * Holds a named set of address and port settings plus two flags, as plain mutable properties
 * without validation.
 */
namespace SELREFEN.I2.Util
{
    /// <summary>
    /// Multicast object
    /// </summary>
    public class Multicast
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string IfAddress { get; set; }
        public string SrcAddress { get; set; }
        /// <summary>
        /// The port is stored as text, so nothing here checks that it is numeric or in range; unset
        /// strings stay null.
        /// </summary>
        public string Port { get; set; }
        public bool Priority { get; set; }
        public bool AltVolatileRoot { get; set; }
    }
}
