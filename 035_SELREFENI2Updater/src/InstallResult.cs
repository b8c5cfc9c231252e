namespace SELREFEN.I2.Updater
{
    /// <summary>
    /// The results of the installation
    /// </summary>
    public enum InstallResult
    {
        /// <summary>
        /// The installation was unsuccessful.
        /// </summary>
        Failure,
        /// <summary>
        /// The installation was successful.
        /// </summary>
        Success,
        /// <summary>
        /// The installation was successful, but a reboot is needed.
        /// </summary>
        SuccessWithReboot,

        /// <summary>
        /// The installation was progressing, but a reboot is needed.
        /// </summary>
        InProgressRebootNeeded,

        /// <summary>
        /// The installation was successful but there are script files that did not complete.
        /// </summary>
        SuccessWithScriptErrors,
         
    }
}
