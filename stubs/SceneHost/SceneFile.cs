// Stand-in for the render engine's open scene (the engine is a host program): a scene read from an
// XML file and served through the ISceneExport interfaces, as the engine's scene plug-in (006) serves
// the engine's own scene to SharpSceneExport. Plugin values set and the image commands sent change
// the scene; Save writes it back. The file:
//   <Scene name="weather">
//     <Plugin name="I2SceneExport"><Param name="Resolution" type="int">0</Param></Plugin>
//     <Container name="Temp" image="image/icons/sun" director="Default" visible="false" ...>
//       (attributes also alphaImage, blendImage, dynamicScene, width, height, geom, geomPlugin)
//       <Plugin name="DataObject"><Param name="TypeStr">LocalTemp</Param></Plugin>
//       <Container .../>
//     </Container>
//     <Director name="Default" start="0" duration="300">
//       <Event type="Pause" name="In" frame="60" duration="0" direction="Forward"/>
//       <Track channel="1"><Clip frame="0" duration="150" start="0" end="5" file="audio/theme.wav"/></Track>
//     </Director>
//   </Scene>
// Param types are int, float, bool, string (the default) and container, whose value is a container
// path: its 1-based sibling positions from the top, e.g. "1/2". A Text plugin's font is "FONT*folder/name".
namespace SceneHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using ISceneExport;

    public class SceneFile : IScene
    {
        readonly string file;
        readonly XDocument doc;
        internal readonly List<SceneContainer> Top = new List<SceneContainer>();
        internal readonly List<SceneContainer> All = new List<SceneContainer>();
        readonly SceneStage stage;

        /// <summary>The files the exporter attached to the scene.</summary>
        public readonly List<string> Files = new List<string>();

        public SceneFile(string file)
        {
            this.file = file;
            doc = XDocument.Load(file);
            stage = new SceneStage(doc.Root);
            foreach (XElement e in doc.Root.Elements("Container"))
                Top.Add(new SceneContainer(this, null, e, (Top.Count + 1).ToString()));
        }

        public bool Valid { get { return true; } }
        public string Name { get { return (string)doc.Root.Attribute("name"); } }
        public string Path { get { return System.IO.Path.ChangeExtension(file, null); } }
        public IContainer Root { get { return Top.FirstOrDefault(); } }
        public IStage Stage { get { return stage; } }

        public IContainer GetContainer(string path)
        {
            List<SceneContainer> level = Top;
            SceneContainer node = null;
            foreach (string part in path.Split('/'))
            {
                int i = int.Parse(part) - 1;
                if (i < 0 || i >= level.Count)
                    return null;
                node = level[i];
                level = node.ChildList;
            }
            return node;
        }

        public void AddFile(string fileName) { Files.Add(fileName); }
        public bool HasPlugin(string pluginName) { return Plugin(doc.Root, pluginName) != null; }
        public object GetPluginValue(string pluginName, string paramName) { return Value(doc.Root, pluginName, paramName); }

        public void Save() { doc.Save(file); }

        internal static XElement Plugin(XElement owner, string pluginName)
        {
            return owner.Elements("Plugin").FirstOrDefault(p => (string)p.Attribute("name") == pluginName);
        }

        internal object Value(XElement owner, string pluginName, string paramName)
        {
            XElement plugin = Plugin(owner, pluginName);
            XElement param = plugin == null ? null : plugin.Elements("Param").FirstOrDefault(p => (string)p.Attribute("name") == paramName);
            if (param == null)
                return null;
            switch ((string)param.Attribute("type"))
            {
                case "int": return int.Parse(param.Value, CultureInfo.InvariantCulture);
                case "float": return float.Parse(param.Value, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(param.Value);
                case "container": return GetContainer(param.Value);
                default: return param.Value;
            }
        }
    }

    public class SceneContainer : IContainer, ITexture, IImage
    {
        readonly SceneFile scene;
        readonly SceneContainer parent;
        readonly XElement e;
        readonly string path;
        readonly int id;
        internal readonly List<SceneContainer> ChildList = new List<SceneContainer>();

        public SceneContainer(SceneFile scene, SceneContainer parent, XElement e, string path)
        {
            this.scene = scene;
            this.parent = parent;
            this.e = e;
            this.path = path;
            scene.All.Add(this);
            id = scene.All.Count;
            foreach (XElement child in e.Elements("Container"))
                ChildList.Add(new SceneContainer(scene, this, child, path + "/" + (ChildList.Count + 1)));
        }

        public bool Valid { get { return true; } }
        public int Id { get { return id; } }
        public string Name { get { return (string)e.Attribute("name"); } }
        public string Path { get { return path; } }
        public IContainer Parent { get { return parent; } }
        public IContainer FirstChild { get { return ChildList.FirstOrDefault(); } }

        public IContainer NextSibling
        {
            get
            {
                List<SceneContainer> siblings = parent == null ? scene.Top : parent.ChildList;
                return siblings.ElementAtOrDefault(siblings.IndexOf(this) + 1);
            }
        }

        public IList<IContainer> Children { get { return ChildList.ToList<IContainer>(); } }
        public bool Visible { get { return (bool?)e.Attribute("visible") ?? true; } }
        public ITexture Texture { get { return ImagePath == null ? null : this; } }
        public string ImagePath { get { return (string)e.Attribute("image"); } }
        public string ImageAlphaPath { get { return (string)e.Attribute("alphaImage"); } }
        public string ImageBlendPath { get { return (string)e.Attribute("blendImage"); } }
        public string DynamicTextureScenePath { get { return (string)e.Attribute("dynamicScene"); } }
        public string GeomPath { get { return (string)e.Attribute("geom"); } }
        public string GeomPlugin { get { return (string)e.Attribute("geomPlugin") ?? ""; } }

        public string FontPath
        {
            get
            {
                string font = (string)GetPluginValue("Text", "font");
                return font == null ? null : font.Replace("FONT*", "font/");
            }
        }

        public IDirector Director { get { return scene.Stage.FindDirector((string)e.Attribute("director")); } }

        public bool HasPlugin(string pluginName) { return SceneFile.Plugin(e, pluginName) != null; }
        public object GetPluginValue(string pluginName, string paramName) { return scene.Value(e, pluginName, paramName); }

        public bool SetPluginValue(string pluginName, string paramName, object value)
        {
            XElement plugin = SceneFile.Plugin(e, pluginName);
            if (plugin == null)
                return false;
            XElement param = plugin.Elements("Param").FirstOrDefault(p => (string)p.Attribute("name") == paramName);
            if (param == null)
                plugin.Add(param = new XElement("Param", new XAttribute("name", paramName)));
            param.Value = value is IContainer ? ((IContainer)value).Path : Convert.ToString(value, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Carries out "-1 scene*TREE*#id*IMAGE SET IMAGE*folder/name" and the same with
        /// "*TEXTURE*IMAGE SET": the container's texture takes the image.
        /// </summary>
        public bool SendCmd(string cmd)
        {
            Match m = Regex.Match(cmd, @"^-1 (.*)\*TREE\*#(\d+)\*(TEXTURE\*)?IMAGE SET (.*)$");
            SceneContainer target = m.Success && m.Groups[1].Value == scene.Name ? scene.All.FirstOrDefault(c => c.id == int.Parse(m.Groups[2].Value)) : null;
            if (target == null)
                return false;
            target.e.SetAttributeValue("image", m.Groups[4].Value.Replace("IMAGE*", "image/"));
            return true;
        }

        IImage ITexture.Image { get { return this; } }
        string IImage.Path { get { return ImagePath; } }
        string IImage.AlphaPath { get { return ImageAlphaPath; } }
        string IImage.BlendPath { get { return ImageBlendPath; } }
        string IImage.DynamicScenePath { get { return DynamicTextureScenePath; } }
        int IImage.Width { get { return (int?)e.Attribute("width") ?? 0; } }
        int IImage.Height { get { return (int?)e.Attribute("height") ?? 0; } }
    }

    class SceneStage : IStage
    {
        public SceneStage(XElement scene)
        {
            Directors = scene.Elements("Director").Select(d => (IDirector)new SceneDirector(d)).ToList();
        }

        public IList<IDirector> Directors { get; private set; }
        public IDirector FindDirector(string name) { return Directors.FirstOrDefault(d => d.Name == name); }
    }

    class SceneDirector : IDirector
    {
        public SceneDirector(XElement e)
        {
            Name = (string)e.Attribute("name");
            Start = (uint?)e.Attribute("start") ?? 0;
            Duration = (uint?)e.Attribute("duration") ?? 0;
            Events = e.Elements("Event").Select(v => (IDirectorEvent)new SceneEvent(v)).ToList();
            Tracks = e.Elements("Track").Select(t => (IDirectorSoundTrack)new SceneTrack(t)).ToList();
        }

        public string Name { get; private set; }
        public uint Start { get; private set; }
        public uint Duration { get; private set; }
        public IList<IDirectorEvent> Events { get; private set; }
        public IList<IDirectorSoundTrack> Tracks { get; private set; }
    }

    class SceneEvent : IDirectorEvent
    {
        public SceneEvent(XElement e)
        {
            Name = (string)e.Attribute("name");
            Frame = (uint?)e.Attribute("frame") ?? 0;
            Duration = (uint?)e.Attribute("duration") ?? 0;
            Type = (DirectorEventType)Enum.Parse(typeof(DirectorEventType), (string)e.Attribute("type"));
            Direction = (DirectorEventDirection)Enum.Parse(typeof(DirectorEventDirection), (string)e.Attribute("direction") ?? "Forward");
        }

        public string Name { get; private set; }
        public uint Frame { get; private set; }
        public uint Duration { get; private set; }
        public DirectorEventType Type { get; private set; }
        public DirectorEventDirection Direction { get; private set; }
    }

    class SceneTrack : IDirectorSoundTrack
    {
        public SceneTrack(XElement e)
        {
            Channel = (int)e.Attribute("channel");
            Clips = e.Elements("Clip").Select(c => (IDirectorSoundClip)new SceneClip(c)).ToList();
        }

        public int Channel { get; private set; }
        public IList<IDirectorSoundClip> Clips { get; private set; }
    }

    class SceneClip : IDirectorSoundClip
    {
        public SceneClip(XElement e)
        {
            FileName = (string)e.Attribute("file");
            Frame = (uint?)e.Attribute("frame") ?? 0;
            Duration = (uint?)e.Attribute("duration") ?? 0;
            ClipStartOffset = (float?)e.Attribute("start") ?? 0;
            ClipEndOffset = (float?)e.Attribute("end") ?? 0;
        }

        public string FileName { get; private set; }
        public uint Frame { get; private set; }
        public uint Duration { get; private set; }
        public float ClipStartOffset { get; private set; }
        public float ClipEndOffset { get; private set; }
    }
}
