/*
 * Contract for finding job queues and queuing work requests; both enqueue methods default parallel
 * jobs to off and the property bag to null.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SELREFEN.Util.JobProcessor
{
	public interface IJobProcessor
	{
		IJobQueue GetQueue(String name);

        List<IJobQueue> GetQueues();

		void EnqueueJob(String workRequest, Boolean enableParallelJobs = false, Dictionary<string, string> propertyBag = null);

		void EnqueueJobAndWait(String workRequest, Boolean enableParallelJobs = false, Dictionary<string, string> propertyBag = null);
	}
}
