/*
 * Outcomes an install can report, including successes that need a reboot.
 */
namespace SELREFEN.I2.Updater {
	public enum InstallResult {
		Failure,
		Success,
		SuccessWithReboot,
		InProgressRebootNeeded,
		SuccessWithScriptErrors
	}
}
