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
		public const int STATUS_PORT = 80;
		public const int SUPPORT_PORT = 9090;
		public const int ADMIN_PORT = 9091;
		public readonly string[] SUPPORT_USERS = new string[] { "i2Admin", "i2Support" };
		public readonly string[] ADMIN_USERS = new string[] { "i2Admin" };
		private HttpListenerTask webserver1;
		private HttpListenerTask webserver2;
		private HttpListenerTask webserver3;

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
			webserver1 = new HttpListenerTask(
				STATUS_PORT,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds((Double)Config.WebRequestDosDelay));

			//      Create web site for this webapp
			webserver1.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Status")));
			// Let all sites have access to graphics.
			webserver1.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			webserver1.AddApplication(new StatusWebApplication());
			webserver1.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.Status));

			#endregion

			webserver2 = new HttpListenerTask(
				SUPPORT_PORT,
				true, SUPPORT_USERS, true,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds((Double)Config.WebRequestDosDelay));

			webserver2.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Support")));
			webserver2.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			webserver2.AddApplication(new StatusWebApplication());
			webserver2.AddApplication(new LogWebApplication());
			webserver2.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.Support));

			webserver3 = new HttpListenerTask(
				ADMIN_PORT,
				true, ADMIN_USERS, true,
				Config.WebRequestDosProtect,
				Config.WebRequestDosRequestLimit,
				TimeSpan.FromMilliseconds((Double)Config.WebRequestDosDelay));
			webserver3.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Admin")));
			webserver3.AddApplication(new FileWebApplication(Path.Combine(htmlPath, "Common")));

			webserver3.AddApplication(new StatusWebApplication());
			webserver3.AddApplication(new LogWebApplication());
			webserver3.AddApplication(new ExecWebApplication(JobFactory.JobSecurityLevel.None));

			TaskManager.StartTask(webserver1);
			TaskManager.StartTask(webserver2);
			TaskManager.StartTask(webserver3);
		}

	}

}

namespace InstallUtils
{
	#region INSTALL

	[System.ComponentModel.RunInstaller(true)]
	public class HtmlInstall : Installer
	{
		/// <summary>
		/// Perform custom install operations.
		/// </summary>
		/// <param name="state" >Saved state of the computer prior to the installation.</param>
		public override void Install(System.Collections.IDictionary state)
		{
			base.Install(state);

			// Get the System.Object from the Context.Parameters property
			Object obj = Context.Parameters["TARGETDIR"];

			// If the obj variable is set to null, the specified key doesn't exist.
			if (obj == null)
			{
				// Throw an InstallException
				throw new InstallException("TARGETDIR not specified");
			}

			string targetdir = Path.Combine(obj.ToString(), "Html");
			string zipfile = Path.Combine(targetdir, "html.zip");

			// unzip name;
			SELREFEN.SE.Util.SETools.Unzip(targetdir, zipfile);
		}
	}

	#endregion INSTALL
}
