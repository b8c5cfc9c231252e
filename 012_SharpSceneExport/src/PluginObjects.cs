namespace SharpSceneExport
{
    internal class PluginObjects
    {
        /// <summary>
        /// Shared by all code; null until assigned.
        /// </summary>
        public static PluginObject[] Objects;
        public struct PluginParam
        {
            public string Type;
            public string Name;

            public PluginParam(string type, string name)
            {
                Type = type;
                Name = name;
            }
        }

        /// <summary>
        /// Params is kept as passed, so later changes to that array show here.
        /// </summary>
        public struct PluginObject
        {
            public string Name;
            public PluginParam[] Params;

            public PluginObject(string name, PluginParam[] pluginParams)
            {
                Name = name;
                Params = pluginParams;
            }
        }
    }
}
