namespace SELREFEN.Util
{
    /// <summary>
    /// Attribute for Dispose() framework, marks properties and fields to be Disposed of if they Implement IDisposable.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field,
        AllowMultiple = false, 
        Inherited = true)]   
    public class DisposableItemAttribute : System.Attribute
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public DisposableItemAttribute() { }
    }
}
