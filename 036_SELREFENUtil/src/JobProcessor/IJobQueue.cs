/*
 * Contract for a named queue with a thread priority that lists its jobs and removes them by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SELREFEN.Util.JobProcessor
{
	public interface IJobQueue
	{
		String Name { get; }

		ThreadPriority Priority { get; }

		List<JobDetails> GetJobDetails();

        void Remove(UInt64 id);

        void Remove(IList<UInt64> ids);
	}
}
