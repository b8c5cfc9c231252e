/*
 * Init stores the context's WorkRequest as an attribute, then has the context apply its parameters
 * onto this job.
 */
using SELREFEN.Util.JobProcessor;
namespace SELREFEN.Util.JobProcessor.Jobs
{
	public abstract class PropertyParamsJob : AbstractJob
	{
		public override void Init(JobContext context)
		{
			SetAttribute("WorkRequest", context.WorkRequest);
			context.ApplyParameters(this);
		}
	}
}
