/*
 * Turns a work request string into a sequence of job specifications.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor
{
	public interface IJobFactory
	{
		IEnumerable<JobSpecification> Make(String workRequest);
	}
}
