/*
 * Stops a process gracefully by relaunching this executable with the target's id. The child then
 * sends it SIGINT on Unix, or attaches to its console on Windows and raises Ctrl+C there, so the
 * caller's own console is never joined.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SELREFEN.ProcessMonitor.Stop
{
	public class StopProcess
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool AttachConsole(uint dwProcessId);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

		public static void Stop(int processId)
		{
			var executable = Assembly.GetExecutingAssembly().Location;
			var startInfo = new ProcessStartInfo();
			startInfo.FileName = executable;
			startInfo.Arguments = processId.ToString();
			startInfo.CreateNoWindow = true;
			startInfo.UseShellExecute = false;
			Process.Start(startInfo);
		}

		static void Main(string[] args)
		{
			if (args.Length != 1)
			{
				return;
			}

			// A non-numeric or negative argument makes Parse throw.
			var processId = uint.Parse(args[0]);
			// Under Mono on Linux there is no console to join: Ctrl+C is SIGINT to the process.
			if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
			{
				Mono.Unix.Native.Syscall.kill((int)processId, Mono.Unix.Native.Signum.SIGINT);
				return;
			}
			// This fails if the target has no console, and then nothing is sent.
			var result = AttachConsole(processId);

			if (!result)
			{
				return;
			}

			// Event 0 is Ctrl+C, and group 0 sends it to every process on the attached console.
			result = GenerateConsoleCtrlEvent(0, 0);
		}
	}
}
