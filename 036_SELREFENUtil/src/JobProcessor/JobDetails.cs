/*
 * Serializable snapshot of one job: its id, name, attributes and whether it is currently running.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor
{
    [Serializable]
    public sealed class JobDetails
	{
        public ulong Id;
		public string Name;
		public List<KeyValuePair<string, string>> Attributes;
        public bool Running;
	}
}
