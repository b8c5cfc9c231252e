namespace SELREFEN.I2.JobFactory
{
	/// <summary>
	/// Ordered from the most restricted to the most public: a caller at one level is shown the
	/// jobs whose level is the same or higher, so None sees every job and Public jobs are shown to
	/// every caller. Keep the order stable for stored values.
	/// </summary>
	public enum JobSecurityLevel
	{
		None,
		Admin,
		NormalUser,
		Support,
		Medium,
		TrustedClient,
		Status,
		System,
		Public

	}
}
