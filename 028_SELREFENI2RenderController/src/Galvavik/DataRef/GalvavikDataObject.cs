/*
 * Fills a scene data object from DataTable. For a template reference, it first copies the template
 * node in the scene tree and reads the new node's id from the reply. It then sets that copy's
 * type, position and active flag, and targets the copy from then on; otherwise it targets
 * RefContainer. Last, every DataTable entry is packed into one input command for the
 * ControlDPObject function.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
	public class GalvavikDataObject : GalvavikDataReference
	{
		public GalvavikDataObject(string name, string type, string key, string template) :
			base(name, type, key, template)
		{
		}

		public GalvavikDataObject(GalvavikDataObject v) :
			base(v)
		{ }

		public override object Clone()
		{
			return (new GalvavikDataObject(this));
		}

		public override void ExecuteLoadCommands()
		{
			// Assume that we do not create template.
			string container = RefContainer;

			// if template is specified
			if (IsTemplate)
			{
				// create new data object panel
				string cmd = string.Format("{0}*TREE*{1} COPY {0}*TREE*{2} RIGHT_BOTTOM",
					GalvavikScenePath, TemplateSource, TemplateDestination);
				string galvavikResult = GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

				// get new panel id from result
				int beginAt = galvavikResult.IndexOf('#') + 1;
				string newPanel = galvavikResult.Substring(beginAt, galvavikResult.Length - beginAt);

				// update the object type
				cmd = string.Format("{0}*TREE*#{1}*FUNCTION*DataObject*TypeStr SET {2}",
					GalvavikScenePath, newPanel, Type);
				GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

				//-------
				// Set the object position using the data reference variables
				//-------
				string lon = DataTable["locLong"];
				string lat = DataTable["locLat"];

				// Longitude
				cmd = string.Format("{0}*TREE*#{1}*FUNCTION*WPosition*longitude SET {2}",
					GalvavikScenePath, newPanel, lon);
				GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);
				// Latitude
				cmd = string.Format("{0}*TREE*#{1}*FUNCTION*WPosition*latitude SET {2}",
					GalvavikScenePath, newPanel, lat);
				GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

				// Inform controller to activate the data object
				cmd = string.Format("{0}*TREE*#{1}*ACTIVE SET 1", GalvavikScenePath, newPanel);
				GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);

				// Later commands address the copy by id, in the same "#id" form as the commands
				// above.
				container = string.Format("#{0}", newPanel);
			}


			// Process remaining DataTable variables
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string baseCmd = string.Format("{0}*TREE*{1}*FUNCTION*ControlDPObject*input SET ",
				GalvavikScenePath, container);

			// Each pair becomes key=""value"";, so temp with 72 gives temp=""72"";. An empty or
			// null value is sent as a single space.
			foreach (KeyValuePair<string, string> kvp in DataTable)
			{
				string value = kvp.Value;
				if (string.IsNullOrEmpty(value)) value = " ";
				sb.Append(kvp.Key + "=\"\"" + value + "\"\";");
			}

			// With an empty DataTable no input command is sent.
			if (sb.Length > 0)
				GalvavikConnection.Instance().SendGenericCmd(baseCmd + sb.ToString(), ConnectionSessionId);
		}
	}
}
