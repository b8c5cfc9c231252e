/*
 * Maps a request string to a dictionary of default string values.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor
{
	public interface IRequestDefaultsFactory
	{
		Dictionary<String, String> Get(String request);
	}
}
