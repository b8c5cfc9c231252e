namespace SELREFEN.I2.JobFactory
{
	/// <summary>
	/// Values are implicitly numbered from 0 in this order; inserting or reordering shifts every
	/// later value.
	/// </summary>
	public enum JobQueue 
	{
		Admin,
		Heartbeat,
		HighPriority,
		HighPriorityData,
		RoutineData,
		HighPriorityImage,
		RoutineImage,
		Status,
		BackChannel,
		StarBundle,
		Background,
        Command
	}
}
