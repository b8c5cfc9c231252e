/*
 * Kills all processes named galvavik when run with no arguments; otherwise it just prints usage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace KillGalvavik
{
	class Program
	{
		static void Main (string[] args)
		{
			if (args.Length == 0) {
				// Names are matched without the .exe extension, and if none match, the loop does
				// nothing.
				List<Process> procs = new List<Process> (Process.GetProcessesByName ("galvavik"));
				foreach (var proc in procs)
					proc.Kill ();
			} else {
				Console.WriteLine ("KillGalvavik.exe doesn't need any args.  It just killz the Galvavik.exe process by name.");
			}
		}
	}
}
