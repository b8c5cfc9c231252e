// Stand-in for the render engine's open scene (the engine is a host program): a scene read from an
// XML file whose objects the engine's calls (IEngine) serve by id to the scene plug-in (006), as the
// engine serves its own scene. Plugin values set and the image commands sent change the scene; Save
// writes it back. The file:
//   <Scene name="weather">
//     <Plugin name="I2SceneExport"><Param name="Resolution" type="int">0</Param></Plugin>
//     <Container name="Temp" image="image/icons/sun" director="Default" visible="false" ...>
//       (attributes also alphaImage, blendImage, dynamicScene, width, height, geom, geomPlugin)
//       <Plugin name="DataObject"><Param name="TypeStr">LocalTemp</Param></Plugin>
//       <Container .../>
//     </Container>
//     <Director name="Default" start="0" duration="300">
//       <Event type="Pause" name="In" frame="60" duration="0" direction="Forward"/>
//       <Track channel="1"><Clip frame="0" start="0" end="5" file="audio/theme.wav"/></Track>
//     </Director>
//   </Scene>
// Param types are int, float, bool, string (the default) and container, whose value is a container
// path: its 1-based sibling positions from the top, e.g. "1/2". A Text plugin's font is "FONT*folder/name".
// A parameter the file leaves out has its type's empty value (0, false, "", no container); the types
// are those of the exporter's list of plugins. Containers have the ids 1, 2, ... in the file's order;
// a container with an image is also its texture and image, one with geom or geomPlugin its geometry.
namespace SceneHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using ISceneExport;

    public class SceneFile : IEngine
    {
        readonly string file;
        readonly XDocument doc;
        readonly List<XElement> objects;
        readonly Dictionary<XElement, int> ids = new Dictionary<XElement, int>();

        /// <summary>The files the exporter attached to the scene.</summary>
        public readonly List<string> Files = new List<string>();

        public SceneFile(string file)
        {
            this.file = file;
            doc = XDocument.Load(file);
            objects = doc.Root.Descendants("Container").Concat(new[] { doc.Root }).Concat(doc.Root.Descendants().Where(e => e.Name != "Container")).ToList();
            foreach (XElement e in objects)
                ids[e] = ids.Count + 1;
        }

        /// <summary>File path of the scene without extension.</summary>
        public string Path { get { return System.IO.Path.ChangeExtension(file, null); } }

        /// <summary>Loads the scene plug-in on the scene, as the engine does: its data, and the exporter over them.</summary>
        public unsafe I2SceneExporter LoadPlugin()
        {
            CPathRename* data = (CPathRename*)Marshal.AllocHGlobal(sizeof(CPathRename));
            data->Scene = ids[doc.Root];
            return new I2SceneExporter(this, data, Path);
        }

        public void Save() { doc.Save(file); }

        XElement Get(int id) { return id > 0 && id <= objects.Count ? objects[id - 1] : null; }
        int Id(XElement e) { return e == null ? 0 : ids[e]; }
        string Attr(int id, string name) { return (string)Get(id).Attribute(name); }
        int Plugin(int owner, string pluginName) { return Id(Get(owner).Elements("Plugin").FirstOrDefault(p => (string)p.Attribute("name") == pluginName)); }

        public bool BaseIsValid(int id) { return Get(id) != null; }

        public string SceneGetName(int scene) { return Attr(scene, "name"); }
        public int SceneGetRootContainer(int scene) { return Id(Get(scene).Element("Container")); }
        public int SceneGetStage(int scene) { return scene; }
        public int SceneGetFunction(int scene, string pluginName) { return Plugin(scene, pluginName); }
        public void SceneAddFile(int scene, string fileName) { Files.Add(fileName); }
        public void SceneRemoveAllFiles(int scene) { Files.Clear(); }

        public string ContainerGetName(int container) { return Attr(container, "name"); }
        public int ContainerGetParent(int container) { return Id(Get(container).Parent.Name == "Container" ? Get(container).Parent : null); }
        public int ContainerGetFirstChild(int container) { return Id(Get(container).Element("Container")); }
        public int ContainerGetNextSibling(int container) { return Id(Get(container).ElementsAfterSelf("Container").FirstOrDefault()); }
        public bool ContainerGetVisible(int container) { return (bool?)Get(container).Attribute("visible") ?? true; }
        public int ContainerGetTexture(int container) { return Attr(container, "image") == null ? 0 : container; }
        public int ContainerGetGeometry(int container) { return Attr(container, "geom") == null && Attr(container, "geomPlugin") == null ? 0 : container; }
        public int ContainerGetDirector(int container) { return StageFindDirector(ids[doc.Root], Attr(container, "director")); }
        public int ContainerGetFunctionByName(int container, string pluginName) { return Plugin(container, pluginName); }

        public object FunctionGetParameter(int function, string paramName, out string type)
        {
            XElement param = Get(function).Elements("Param").FirstOrDefault(p => (string)p.Attribute("name") == paramName);
            type = param == null ? ParamType(Attr(function, "name"), paramName) : (string)param.Attribute("type") ?? "string";
            switch (type)
            {
                case "int": return param == null ? 0 : int.Parse(param.Value, CultureInfo.InvariantCulture);
                case "float": return param == null ? 0f : float.Parse(param.Value, CultureInfo.InvariantCulture);
                case "bool": return param != null && bool.Parse(param.Value);
                case "container":
                    XElement node = doc.Root;
                    foreach (string part in param == null ? new string[0] : param.Value.Split('/'))
                        node = node == null ? null : node.Elements("Container").ElementAtOrDefault(int.Parse(part) - 1);
                    return param == null ? 0 : Id(node);
                default: return param == null ? "" : param.Value;
            }
        }

        /// <summary>The type of a plugin's parameter, from the exporter's list of the plugins it reads ("string" if not there).</summary>
        static string ParamType(string pluginName, string paramName)
        {
            foreach (object plugin in (Array)typeof(SharpSceneExport.SharpSceneExport).Assembly.GetType("SharpSceneExport.PluginObjects").GetField("Objects").GetValue(null))
                if ((string)plugin.GetType().GetField("Name").GetValue(plugin) == pluginName)
                    foreach (object param in (Array)plugin.GetType().GetField("Params").GetValue(plugin))
                        if ((string)param.GetType().GetField("Name").GetValue(param) == paramName)
                            return (string)param.GetType().GetField("Type").GetValue(param);
            return "string";
        }

        public bool FunctionSetParameter(int function, string paramName, object value)
        {
            XElement param = Get(function).Elements("Param").FirstOrDefault(p => (string)p.Attribute("name") == paramName);
            if (param == null)
                Get(function).Add(param = new XElement("Param", new XAttribute("name", paramName)));
            param.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            return true;
        }

        public int TextureGetImage(int texture) { return texture; }
        public string ImageGetName(int image) { return Attr(image, "image"); }
        public string ImageGetAlphaName(int image) { return Attr(image, "alphaImage"); }
        public string ImageGetBlendName(int image) { return Attr(image, "blendImage"); }
        public string ImageGetDynamicScene(int image) { return Attr(image, "dynamicScene"); }

        public void ImageGetSize(int image, out int width, out int height)
        {
            width = (int?)Get(image).Attribute("width") ?? 0;
            height = (int?)Get(image).Attribute("height") ?? 0;
        }

        public string GeometryGetName(int geometry) { return Attr(geometry, "geomPlugin") ?? ""; }
        public string GeometryGetPath(int geometry) { return Attr(geometry, "geom"); }

        public int StageGetDirector(int stage, int index) { return Id(Get(stage).Elements("Director").ElementAtOrDefault(index)); }
        public int StageFindDirector(int stage, string name) { return Id(Get(stage).Elements("Director").FirstOrDefault(d => (string)d.Attribute("name") == name)); }
        public string DirectorGetName(int director) { return Attr(director, "name"); }
        public uint DirectorGetStart(int director) { return (uint?)Get(director).Attribute("start") ?? 0; }
        public uint DirectorGetDuration(int director) { return (uint?)Get(director).Attribute("duration") ?? 0; }
        public int DirectorGetEvent(int director, int index) { return Id(Get(director).Elements("Event").ElementAtOrDefault(index)); }
        public int DirectorGetTrack(int director, int index) { return Id(Get(director).Elements("Track").ElementAtOrDefault(index)); }

        public bool DirectorEventGetData(int directorEvent, out string name, out uint frame, out DirectorEventType type, out DirectorEventDirection direction, out uint duration)
        {
            XElement e = Get(directorEvent);
            name = (string)e.Attribute("name");
            frame = (uint?)e.Attribute("frame") ?? 0;
            duration = (uint?)e.Attribute("duration") ?? 0;
            type = (DirectorEventType)Enum.Parse(typeof(DirectorEventType), (string)e.Attribute("type"));
            direction = (DirectorEventDirection)Enum.Parse(typeof(DirectorEventDirection), (string)e.Attribute("direction") ?? "Forward");
            return true;
        }

        public int TrackGetChannel(int track) { return (int)Get(track).Attribute("channel"); }

        public string TrackGetClips(int track)
        {
            return string.Concat(Get(track).Elements("Clip").Select(c => string.Format("{0} {1} {2} {3} {{{4}}} {{{0}}} ",
                Id(c), (float?)c.Attribute("start") ?? 0, (float?)c.Attribute("end") ?? 0, (float?)c.Attribute("frame") ?? 0, (string)c.Attribute("file"))));
        }

        /// <summary>
        /// Carries out "-1 scene*TREE*#id*IMAGE SET IMAGE*folder/name" and the same with
        /// "*TEXTURE*IMAGE SET": the container's texture takes the image.
        /// </summary>
        public bool SendCmd(string cmd)
        {
            Match m = Regex.Match(cmd, @"^-1 (.*)\*TREE\*#(\d+)\*(TEXTURE\*)?IMAGE SET (.*)$");
            XElement target = m.Success && m.Groups[1].Value == SceneGetName(ids[doc.Root]) ? Get(int.Parse(m.Groups[2].Value)) : null;
            if (target == null || target.Name != "Container")
                return false;
            target.SetAttributeValue("image", m.Groups[4].Value.Replace("IMAGE*", "image/"));
            return true;
        }
    }
}
