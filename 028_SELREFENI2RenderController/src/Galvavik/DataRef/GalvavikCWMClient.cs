/*
 * Points a map plugin at a CMR file and loads it. It reads longitude, latitude, distance and cmr
 * from DataTable and turns hemisphere letters into signs. It then sends five commands over the
 * shared connection session, all aimed at the node RefContainer names in the scene tree.
 */
using System;
using System.Data;
using System.IO;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
	public class GalvavikCWMClient : GalvavikDataReference
	{
		public GalvavikCWMClient(string name, string type, string key, string template) :
			base(name, type, key, template)
		{
		}

		public GalvavikCWMClient(GalvavikCWMClient v) :
			base(v)
		{ }

		public override object Clone()
		{
			return (new GalvavikCWMClient(this));
		}

		public override void ExecuteLoadCommands()
		{
			// E is simply removed, and W becomes a leading minus, so "75.5W" becomes "-75.5" and
			// "12.0E" becomes "12.0".
			string lon = DataTable["longitude"];
			lon = lon.Replace("E", "");
			if (lon.Contains("W"))
				lon = "-" + lon.Replace("W", "");

			// Latitude follows the same rule: N is dropped, and "33.2S" becomes "-33.2".
			string lat = DataTable["latitude"];
			lat = lat.Replace("N", "");
			if (lat.Contains("S"))
				lat = "-" + lat.Replace("S", "");

			string distance = DataTable["distance"];
			string cmr = DataTable["cmr"];

			// Set our CMR loader url

			string cmd = string.Format("{0}*TREE*{1}*FUNCTION*CWMClient*CMR SET {2}",
				GalvavikScenePath, RefContainer, System.IO.Path.Combine(Util.Config.MapsRoot, cmr));
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

			// Set our Longitude
			cmd = string.Format("{0}*TREE*{1}*FUNCTION*I2Map*CmrLon SET {2}",
				GalvavikScenePath, RefContainer, lon);
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

			// Set our Latitude
			cmd = string.Format("{0}*TREE*{1}*FUNCTION*I2Map*CmrLat SET {2}",
				GalvavikScenePath, RefContainer, lat);
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

			// Set our Distance
			cmd = string.Format("{0}*TREE*{1}*FUNCTION*I2Map*CmrWidth SET {2}",
				GalvavikScenePath, RefContainer, distance);
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

			// Load new CMR
			cmd = string.Format("{0}*TREE*{1}*FUNCTION*I2Map*getCmr INVOKE",
				GalvavikScenePath, RefContainer);
			// The INVOKE is sent last, after the path, coordinates and width have been set.
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);
		}
	}
}
