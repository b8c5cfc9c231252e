namespace SELREFEN.I2.JobFactory
{
	/// <summary>
	/// Implicit numbering starts at Admin = 0; keep the order stable for stored values.
	/// </summary>
	public enum JobSecurityLevel
	{
		Admin,
		Support,
		Status

	}
}
