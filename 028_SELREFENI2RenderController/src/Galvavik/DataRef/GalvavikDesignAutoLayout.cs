/*
 * Sets the label limit of a layout plugin. The maxLabels value from DataTable is sent unchanged as
 * MaxLabels on the I2DesignAutoLayout function of the RefContainer node, in one command on the
 * connection session.
 */
using System.Data;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
	public class GalvavikDesignAutoLayout : GalvavikDataReference
	{
		public GalvavikDesignAutoLayout(string name, string type, string key, string template) :
			base(name, type, key, template)
		{
		}

		public GalvavikDesignAutoLayout(GalvavikDesignAutoLayout v) :
			base(v)
		{ }

		public override object Clone()
		{
			return (new GalvavikDesignAutoLayout(this));
		}

		public override void ExecuteLoadCommands()
		{
			string cmd;

			string maxLabels = DataTable["maxLabels"];

			cmd = string.Format("{0}*TREE*{1}*FUNCTION*I2DesignAutoLayout*MaxLabels SET {2}",
				GalvavikScenePath, RefContainer, maxLabels);
			GalvavikConnection.Instance().SendGenericCmd(cmd, ConnectionSessionId);
		}
	}
}
