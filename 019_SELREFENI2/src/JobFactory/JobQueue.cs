/*
 * Enumerates named job queues. The underlying values follow declaration order, so Jobs1 is zero
 * and is the default value.
 */
namespace SELREFEN.I2.JobFactory
{
	public enum JobQueue 
	{
		Jobs1,
		ProcessingAnf,
		Publishing,
		ReschedulingK2s,
		FeedingNowCasts,
		Other,
		SystemJobs,
		L3ProgramUploadAid,
		LaserPlus,
		InteractiveControls,
		VideoGenerating,
		IdleJobs,
		Burst,
		Data,
		Standard,
		Provisioning,
		Metadata,
		Site,
		IBossIo,
		DCP,
		T2,
		Low
	}
}
