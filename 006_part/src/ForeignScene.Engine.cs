using System;
using System.Collections.Generic;
using ISceneExport;

// The other halves of ForeignScene.cs's classes: the engine's scene objects read by their ids through
// the engine's calls (Module1.Engine).

partial class Image
{
	/// <summary>
	///     Path of this image, e.g. "image/folder/name".
	/// </summary>
	public virtual string Path
	{
		get
		{
			return Module1.Engine.ImageGetName(this.id);
		}
	}

	/// <summary>
	///     Path of the alpha image combined with this image, or null.
	/// </summary>
	public virtual string AlphaPath
	{
		get
		{
			return Module1.Engine.ImageGetAlphaName(this.id);
		}
	}

	/// <summary>
	///     Path of the blend image combined with this image, or null.
	/// </summary>
	public virtual string BlendPath
	{
		get
		{
			return Module1.Engine.ImageGetBlendName(this.id);
		}
	}

	/// <summary>
	///     Path of the scene rendered into this image (a dynamic texture), or null.
	/// </summary>
	public virtual string DynamicScenePath
	{
		get
		{
			return Module1.Engine.ImageGetDynamicScene(this.id);
		}
	}

	public virtual int Width
	{
		get
		{
			int width, height;
			Module1.Engine.ImageGetSize(this.id, out width, out height);
			return width;
		}
	}

	public virtual int Height
	{
		get
		{
			int width, height;
			Module1.Engine.ImageGetSize(this.id, out width, out height);
			return height;
		}
	}
}

partial class Texture
{
	/// <summary>
	///     Image on this texture, or null.
	/// </summary>
	public virtual IImage Image
	{
		get
		{
			int image = Module1.Engine.TextureGetImage(this.id);
			return image == 0 ? null : new Image(image);
		}
	}
}

partial class Container
{
	private IContainer Node(int id)
	{
		return id == 0 ? null : new Container(this.scene, id);
	}

	/// <summary>
	///     True if container is valid.
	/// </summary>
	public virtual bool Valid
	{
		get
		{
			return Module1.Engine.BaseIsValid(this.id);
		}
	}

	public virtual string Name
	{
		get
		{
			return Module1.Engine.ContainerGetName(this.id);
		}
	}

	/// <summary>
	///     1-based positions among the siblings from the top down, e.g. "1/2" (the path GetContainer walks).
	/// </summary>
	public virtual string Path
	{
		get
		{
			IContainer parent = this.Parent;
			IContainer node = parent == null ? this.scene.Root : parent.FirstChild;
			int position = 1;
			for (; node.Id != this.id; position++)
				node = node.NextSibling;
			return parent == null ? position.ToString() : parent.Path + "/" + position;
		}
	}

	public virtual IContainer Parent
	{
		get
		{
			return Node(Module1.Engine.ContainerGetParent(this.id));
		}
	}

	public virtual IContainer FirstChild
	{
		get
		{
			return Node(Module1.Engine.ContainerGetFirstChild(this.id));
		}
	}

	public virtual IContainer NextSibling
	{
		get
		{
			return Node(Module1.Engine.ContainerGetNextSibling(this.id));
		}
	}

	public virtual bool Visible
	{
		get
		{
			return Module1.Engine.ContainerGetVisible(this.id);
		}
	}

	public virtual ITexture Texture
	{
		get
		{
			int texture = Module1.Engine.ContainerGetTexture(this.id);
			return texture == 0 ? null : new Texture(texture);
		}
	}

	/// <summary>
	///     File of the 3D object of this container's geometry, or null.
	/// </summary>
	public virtual string GeomPath
	{
		get
		{
			int geometry = Module1.Engine.ContainerGetGeometry(this.id);
			return geometry == 0 ? null : Module1.Engine.GeometryGetPath(geometry);
		}
	}

	/// <summary>
	///     Name of the plugin of this container's geometry, or "".
	/// </summary>
	public virtual string GeomPlugin
	{
		get
		{
			int geometry = Module1.Engine.ContainerGetGeometry(this.id);
			return geometry == 0 ? "" : Module1.Engine.GeometryGetName(geometry);
		}
	}

	/// <summary>
	///     Path of the Text plugin's font ("FONT*folder/name" becomes "font/folder/name"), or null.
	/// </summary>
	public virtual string FontPath
	{
		get
		{
			string font = this.GetPluginValue("Text", "font") as string;
			return font == null ? null : font.Replace("FONT*", "font/");
		}
	}

	public virtual IDirector Director
	{
		get
		{
			int director = Module1.Engine.ContainerGetDirector(this.id);
			return director == 0 ? null : new Director(this.scene, director);
		}
	}

	public virtual bool HasPlugin(string pluginName)
	{
		return Module1.Engine.ContainerGetFunctionByName(this.id, pluginName) != 0;
	}

	public virtual object GetPluginValue(string pluginName, string paramName)
	{
		return Module1.FunctionGetValue(this.scene, Module1.Engine.ContainerGetFunctionByName(this.id, pluginName), paramName);
	}

	public virtual bool SetPluginValue(string pluginName, string paramName, object value)
	{
		int function = Module1.Engine.ContainerGetFunctionByName(this.id, pluginName);
		return function != 0 && Module1.Engine.FunctionSetParameter(function, paramName, value);
	}

	public virtual bool SendCmd(string cmd)
	{
		return Module1.Engine.SendCmd(cmd);
	}
}

partial class DirectorEvent
{
	private bool GetData(ref string name, ref uint frame, ref DirectorEventType type, ref DirectorEventDirection direction, ref uint duration)
	{
		return Module1.Engine.DirectorEventGetData(this.id, out name, out frame, out type, out direction, out duration);
	}
}

partial class DirectorSoundTrack
{
	public DirectorSoundTrack(int id)
	{
		DirectorSoundClip clip;
		this.id = id;
		this.channel = Module1.Engine.TrackGetChannel(id);
		this.clips = new List<IDirectorSoundClip>();
		DirectorSoundClipReader reader = new DirectorSoundClipReader(Module1.Engine.TrackGetClips(id));
		while ((clip = reader.Read()) != null)
			this.clips.Add(clip);
	}
}

partial class Director
{
	public Director(IScene scene, int id)
	{
		this.scene = scene;
		this.id = id;
	}

	public virtual string Name
	{
		get
		{
			return Module1.Engine.DirectorGetName(this.id);
		}
	}

	/// <summary>
	///     Frame at which the director starts.
	/// </summary>
	public virtual uint Start
	{
		get
		{
			return Module1.Engine.DirectorGetStart(this.id);
		}
	}

	/// <summary>
	///     Length of the director in frames.
	/// </summary>
	public virtual uint Duration
	{
		get
		{
			return Module1.Engine.DirectorGetDuration(this.id);
		}
	}

	public virtual IList<IDirectorEvent> Events
	{
		get
		{
			List<IDirectorEvent> events = new List<IDirectorEvent>();
			int directorEvent;
			for (int i = 0; (directorEvent = Module1.Engine.DirectorGetEvent(this.id, i)) != 0; i++)
				events.Add(new DirectorEvent(directorEvent));
			return events;
		}
	}

	public virtual IList<IDirectorSoundTrack> Tracks
	{
		get
		{
			List<IDirectorSoundTrack> tracks = new List<IDirectorSoundTrack>();
			int track;
			for (int i = 0; (track = Module1.Engine.DirectorGetTrack(this.id, i)) != 0; i++)
				tracks.Add(new DirectorSoundTrack(track));
			return tracks;
		}
	}
}

partial class Stage
{
	public Stage(IScene scene, int id)
	{
		this.scene = scene;
		this.id = id;
	}

	public virtual IList<IDirector> Directors
	{
		get
		{
			List<IDirector> directors = new List<IDirector>();
			int director;
			for (int i = 0; (director = Module1.Engine.StageGetDirector(this.id, i)) != 0; i++)
				directors.Add(new Director(this.scene, director));
			return directors;
		}
	}

	/// <summary>
	///     The director of that name, or null.
	/// </summary>
	public virtual IDirector FindDirector(string name)
	{
		int director = Module1.Engine.StageFindDirector(this.id, name);
		return director == 0 ? null : new Director(this.scene, director);
	}
}

partial class CurrentScene
{
	public unsafe CurrentScene(CPathRename* exporter, string scenePath)
	{
		this.exporter = exporter;
		this.id = exporter->Scene;
		this.scenePath = scenePath;
	}

	public virtual bool Valid
	{
		get
		{
			return Module1.Engine.BaseIsValid(this.id);
		}
	}

	public virtual string Name
	{
		get
		{
			return Module1.Engine.SceneGetName(this.id);
		}
	}

	/// <summary>
	///     First container at the top of the scene.
	/// </summary>
	public virtual IContainer Root
	{
		get
		{
			return new Container(this, Module1.Engine.SceneGetRootContainer(this.id));
		}
	}

	public virtual IStage Stage
	{
		get
		{
			return new Stage(this, Module1.Engine.SceneGetStage(this.id));
		}
	}

	/// <summary>
	///     Attaches a file to this scene.
	/// </summary>
	public virtual void AddFile(string fileName)
	{
		Module1.Engine.SceneAddFile(this.id, fileName);
	}

	public virtual bool HasPlugin(string pluginName)
	{
		return Module1.Engine.SceneGetFunction(this.id, pluginName) != 0;
	}

	public virtual object GetPluginValue(string pluginName, string paramName)
	{
		return Module1.FunctionGetValue(this, Module1.Engine.SceneGetFunction(this.id, pluginName), paramName);
	}
}

partial class Scene
{
	/// <summary>
	///     A scene that is not open has no containers: its root is not valid.
	/// </summary>
	public virtual IContainer Root
	{
		get
		{
			return new Container(this);
		}
	}
}

public partial class I2SceneExporter
{
	/// <summary>
	///     Exporter of the scene the plug-in is on, through SharpSceneExport.
	/// </summary>
	/// <param name="engine">The engine that loaded the plug-in.</param>
	/// <param name="exporter">The plug-in's native object.</param>
	/// <param name="scenePath">File path of the scene without extension.</param>
	public unsafe I2SceneExporter(IEngine engine, CPathRename* exporter, string scenePath)
	{
		Module1.Engine = engine;
		this.exporter = exporter;
		this.scene = new CurrentScene(exporter, scenePath);
		this.sharpExporter = new SharpSceneExport.SharpSceneExport(this);
	}

	/// <summary>
	///     Writes to the engine's console.
	/// </summary>
	public void Log(string msg)
	{
		Console.WriteLine(msg);
	}
}
