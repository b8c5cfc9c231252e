/*
 * Contract for a named, disposable job exposing attributes, with Init and Run each receiving the
 * JobContext.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor
{
	public interface IJob : IDisposable
	{
		String Name { get; set; }

		IEnumerable<KeyValuePair<String, String>> Attributes { get; }

		void Init(JobContext context);

		void Run(JobContext context);

		String Describe();
	}
}
