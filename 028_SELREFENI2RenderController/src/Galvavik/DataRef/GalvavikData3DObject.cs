/*
 * A data reference for 3D objects that only adds cloning through its copy constructor and a load
 * step that does nothing; everything else comes from GalvavikDataReference.
 */
using SELREFEN.I2.RenderController.RenderingEngines;
using SELREFEN.I2.Util;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
	public class GalvavikData3DObject : GalvavikDataReference
	{
		public GalvavikData3DObject(string name, string type, string key, string template) : base(name, type, key, template)
		{			
		}

		public GalvavikData3DObject(GalvavikData3DObject v) : base(v)
		{
		}

		public override object Clone() 
		{
			return new GalvavikData3DObject(this);
		}

		public override void ExecuteLoadCommands()
		{
			// Intentionally empty because we cannot load everything possible.
		}
	}
}
