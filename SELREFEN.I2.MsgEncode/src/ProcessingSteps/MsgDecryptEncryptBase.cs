namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    /// <summary>
    /// Base of the cipher steps; TempFolder is where they write their work files (the
    /// application's config sets it to its VolatileRoot).
    /// </summary>
    public abstract class MsgDecryptEncryptBase
    {
        public static string TempFolder { get; set; }
    }
}
