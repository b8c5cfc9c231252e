using System.Collections.Generic;
using System.Text;
using SELREFEN.I2.RenderController.RenderingEngines;

namespace SELREFEN.I2.RenderController.Galvavik.DataRef
{
    /// <summary>
    /// A row of a data pool table ("DataTable.&lt;table&gt;.&lt;design path&gt;.&lt;design name&gt;"):
    /// its fields are stored in the engine's data pool as &lt;table&gt;[&lt;key&gt;], where a scroller's
    /// items find them.
    /// </summary>
    public class GalvavikDataTable : GalvavikDataReference
    {
        public GalvavikDataTable(string name, string type, string key, string template)
            : base(name, type, key, template)
        {
        }

        public GalvavikDataTable(GalvavikDataTable v)
            : base(v)
        {
        }

        public override object Clone()
        {
            return new GalvavikDataTable(this);
        }

        public override void ExecuteLoadCommands()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0}*PARAMETER*Data SET {1}[{2}] = {3}", GalvavikConnection.Instance().DataDevice, RefData, Key, "{{"));
            foreach (KeyValuePair<string, string> kvp in DataTable)
            {
                sb.Append(kvp.Key + " = \"\"" + kvp.Value + "\"\";");
            }
            sb.Append("}};");
            GalvavikConnection.Instance().SendGenericCmd(sb.ToString(), ConnectionSessionId);
        }
    }
}
