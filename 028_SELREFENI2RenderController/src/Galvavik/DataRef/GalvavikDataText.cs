/*
 * A data reference whose load step sends nothing. Clone returns a new copy of the same type
 * through the copy constructor.
 */
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
	public class GalvavikDataText : GalvavikDataReference
	{
		public GalvavikDataText(string name, string type, string key, string template) :
			base(name, type, key, template)
		{
		}

		public GalvavikDataText(GalvavikDataText v) :
			base(v)
		{ }

		public override object Clone()
		{
			return (new GalvavikDataText(this));
		}

		public override void ExecuteLoadCommands()
		{
		}
	}
}
