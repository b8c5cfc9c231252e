using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;

using SELREFEN.I2.Util;
using SELREFEN.I2.RemoteManagement.WebApplications;
using SELREFEN.SE.Util.Web;
using SELREFEN.SE.Util.Web.Applications;
using SELREFEN.Util.Task;

namespace SELREFEN.I2.RemoteManagement
{
	/// <title>
	/// I2 RemoteManagement Server
	/// </title>
	///
	/// <overview>
	/// I2 RemoteManagement provides remote access to the I2 subsystem through
	/// an HTTP based interface.
	///
	/// Dos Protection
	///
	/// Basic Security
	///
	/// User/password access to certain commands
	///</overview>
	///
	internal sealed class RemoteManagementApp : I2App
	{
		/// <summary>
		/// Three listeners: port 80 asks for no user list, while the support and admin ports each
		/// take their own list and offer a wider exec job level.
		/// </summary>
		public const int STATUS_PORT = 80;
		public const int SUPPORT_PORT = 9090;
		public const int ADMIN_PORT = 9091;
		/// <summary>
		/// i2Admin is in both lists, so that user can reach the support and the admin port.
		/// </summary>
		public readonly string[] SUPPORT_USERS = new string[] { "i2Admin", "i2Support" };
		public readonly string[] ADMIN_USERS = new string[] { "i2Admin" };
		private HttpListenerTask statusServer;
		private HttpListenerTask supportServer;
		private HttpListenerTask adminServer;

		protected override void Setup(string[] args)
		{
			// Do Non Sunchronous Initializations

			LogFileName = "RemoteManagement";
			RemotingPort = "13004";

			// Do the base types initialization
			base.Setup(args);

			#region Start Webserver 1 - Status

			// Setup html root path (where all html apps live)
			string htmlPath = Path.Combine(Config.RootPath, "html");

			//Create and add the HttpListenerTask
			statusServer = new HttpListenerTask(
				STATUS_PORT,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds(Config.WebRequestDosDelay));

			//      Create web site for this webapp
			statusServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Status")));
			// Let all sites have access to graphics.
			statusServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			// The security level passed here decides which workRequest names ExecWebApplication
			// accepts on this port.
			statusServer.AddApplication(new StatusWebApplication());
			statusServer.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.Status));

			#endregion

			// Uses the same DoS settings as the status listener, and is limited to SUPPORT_USERS.
			supportServer = new HttpListenerTask(
				SUPPORT_PORT,
				true, SUPPORT_USERS, true,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds(Config.WebRequestDosDelay));

			// Each listener adds its own html folder first and then the shared Common folder, in
			// the same way as the status listener.
			supportServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Support")));
			supportServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			supportServer.AddApplication(new StatusWebApplication());
			// Log browsing is added only on the support and admin listeners, never on port 80.
			supportServer.AddApplication(new LogWebApplication());
			supportServer.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.Support));

			adminServer = new HttpListenerTask(
				ADMIN_PORT,
				true, ADMIN_USERS, true,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds(Config.WebRequestDosDelay));
			adminServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Admin")));
			adminServer.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			adminServer.AddApplication(new StatusWebApplication());
			adminServer.AddApplication(new LogWebApplication());
			adminServer.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.None));

			// The listeners are started only after every application has been added to them.
			TaskManager.StartTask(statusServer);
			TaskManager.StartTask(supportServer);
			TaskManager.StartTask(adminServer);
		}

	}

}

namespace InstallUtils
{
	#region INSTALL

	/// <summary>
	/// RunInstaller(true) lets installer tools pick this class up. Install unpacks Html\html.zip
	/// under TARGETDIR into that same Html folder.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]
	public class HtmlInstall : Installer
	{
		/// <summary>
		/// Perform custom install operations.
		/// </summary>
		/// <param name="state" >Saved state of the computer prior to the installation.</param>
		public override void Install(System.Collections.IDictionary state)
		{
			// The base install runs first. A missing TARGETDIR then throws InstallException, which
			// aborts the install.
			base.Install(state);

			// Get the System.Object from the Context.Parameters property
			Object obj = Context.Parameters["TARGETDIR"];

			// If the obj variable is set to null, the specified key doesn't exist.
			if (obj == null)
			{
				// Throw an InstallException
				throw new InstallException("TARGETDIR not specified");
			}

			// For example, TARGETDIR "C:\App" unpacks C:\App\Html\html.zip into C:\App\Html.
			string targetdir = Path.Combine(obj.ToString(), "Html");
			string zipfile = Path.Combine(targetdir, "html.zip");

			// unzip name;
			SELREFEN.SE.Util.SETools.Unzip(targetdir, zipfile);
		}
	}

	#endregion INSTALL
}
