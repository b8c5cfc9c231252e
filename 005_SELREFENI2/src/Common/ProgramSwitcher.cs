/*
 * Asks the board to switch to a given Nielsen id and program id one second from now, and keeps the
 * outcome in static state. SwitchProgram sets the platform name from Config.Platform, opens a
 * status Board and a Switcher, and stores the result in lastProgramSwitchStatus.
 * GetSwitchProgramResult turns that stored result into text. CurrentProgram changes only after an
 * OK result.
 */
using System;
using SELREFEN.Tsii;
using SELREFEN.Util.Logging;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.Common
{
	public static class ProgramSwitcher
	{
		/// <summary>
		/// Converts Switch Program result codes to possibly more informative texts.
		/// </summary>
		/// <returns>Readable description of the last switch result.</returns>
		public static string GetSwitchProgramResult()
		{
			// Reads the status left by the last SwitchProgram call; before any call it is
			// NotNeeded, so this returns "Program already active".
			switch(lastProgramSwitchStatus)
			{
				case SwitchProgramResults.SwitchProgramRc_OK:
					return "Ok.";
				case SwitchProgramResults.SwitchProgramRc_NotNeeded:
					return "Program already active";
				case SwitchProgramResults.SwitchProgramRc_BadPgm:
					return "Program not found";
				case SwitchProgramResults.SwitchProgramRc_Timeout:
					return "RPC timeout";
				case SwitchProgramResults.SwitchProgramRc_Error:
					return "Other failure";
				default:
					return "Unknown failure";
			}
		}
		
		public static SwitchProgramResults lastProgramSwitchStatus = SwitchProgramResults.SwitchProgramRc_NotNeeded;
		static int currentProgram = 0;
		static int currentNielsenId = 0;
		static SwitchProgramFlags flags = SwitchProgramFlags.SwitchProgramFlag_CheckForBug75400 | SwitchProgramFlags.SwitchProgramFlag_CheckResultCode;
		static string I2TypeName;

		public static int CurrentProgram { get { return currentProgram; } }

		public enum SwitchProgramResults
		{
			SwitchProgramRc_OK = 0,
			SwitchProgramRc_NotNeeded = -1,		// There is no need to switch because I'm already there
			SwitchProgramRc_BadPgm = 1,			// There's no such a program
			SwitchProgramRc_Timeout = 2,		// RPC timed out
			SwitchProgramRc_Error = 3,			// Other problem
		}

		static string SetI2TypeName(Config.HeadendProvisionEnum I2Type)
		{
			// Any platform other than I2HD, I2JR or I2XD gives NOCARD; the name is also kept in
			// I2TypeName for the log line in SwitchProgram.
			I2TypeName = "NOCARD";
			switch (I2Type)
			{
				case Config.HeadendProvisionEnum.I2HD: I2TypeName = "I2HD"; break;
				case Config.HeadendProvisionEnum.I2JR: I2TypeName = "I2JR"; break;
				case Config.HeadendProvisionEnum.I2XD: I2TypeName = "I2XD"; break;
			}
			return I2TypeName;
		}
		public static SwitchProgramResults SwitchProgram(int nielsenId, int programId)
		{
			SwitchProgramResults res;
			try
			{
				Board.setPlatform(SetI2TypeName(Config.Platform));
				Board board = new Board(Permissions.Status);
				// Switch in 1 second.
				VideoTimeCode vtcSwitch = new VideoTimeCode();
				// Only hour, minute and second go into the time code, so the target is the UTC
				// second one second ahead and the frame stays at its default; at 23:59:59.4 this
				// gives 00:00:00.
				DateTime delayedTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(1000);
				vtcSwitch.hour = (byte)(delayedTime.Hour);
				vtcSwitch.minute = (byte)(delayedTime.Minute);
				vtcSwitch.second = (byte)delayedTime.Second;
				Log.Info("SwitchProgram for {0}: nielsen id {1}, program id {2} - occurs in 1 sec", I2TypeName, nielsenId, programId);
				using (var switcher = new Switcher(board, Permissions.Status))
				{
					// The Switcher's return value is cast straight to the enum; a value outside it
					// reaches GetSwitchProgramResult as "Unknown failure".
					res = (SwitchProgramResults) switcher.SwitchProgram(flags, vtcSwitch, nielsenId, programId);
				}
				if(res == SwitchProgramResults.SwitchProgramRc_OK)
				{
					currentProgram = programId;
					currentNielsenId = nielsenId;
				}
			}
			catch(Exception ex)
			{
				Log.Error("SwitchProgram exception: {0}", ex.ToString());
				// Any exception, from board creation through the switch, is reported as Error and
				// leaves currentProgram and currentNielsenId unchanged.
				res = SwitchProgramResults.SwitchProgramRc_Error;
			}
			lastProgramSwitchStatus = res;
			return res;
		}
	}
}
