using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using SharpSceneExport;
using ISceneExport;

partial class Image : IImage
{
	private int id;

	public Image(int id)
	{
		this.id = id;
	}

	/// <summary>
	///     Returns information about this image.
	/// </summary>
	public override string ToString()
	{
		return Path;
	}

	/// <summary>
	///     Unique identifier for this image.
	/// </summary>
	public virtual int Id
	{
		get
		{
			return this.id;
		}
	}
}

partial class Texture : ITexture
{
	private int id;

	public Texture(int id)
	{
		this.id = id;
	}

	/// <summary>
	///     Width of the image on this texture.
	/// </summary>
	public virtual int ImageWidth
	{
		get
		{
			// A texture without an image reports a size of 0 rather than throwing.
			return Image == null ? 0 : Image.Width;
		}
	}

	/// <summary>
	///     Height of the image on this texture.
	/// </summary>
	public virtual int ImageHeight
	{
		get
		{
			return Image == null ? 0 : Image.Height;
		}
	}

	/// <summary>
	///     Returns information about this texture.
	/// </summary>
	public override string ToString()
	{
		return string.Format("TEXTURE*#{0}", this.Id);
	}

	/// <summary>
	///     Unique identifier for this texture.
	/// </summary>
	public virtual int Id
	{
		get
		{
			return this.id;
		}
	}

}

partial class Container : IContainer
{
	private int id;
	private IScene scene;

	public Container(IScene scene, int id)
	{
		this.scene = scene;
		this.id = id;
	}

	public Container(IScene scene)
	{
		this.scene = scene;
		// An id of -1 marks a container created without an identifier.
		this.id = -1;
	}

	/// <summary>
	///     Parent scene.
	/// </summary>
	public virtual IScene Scene
	{
		get
		{
			return this.scene;
		}
	}

	/// <summary>
	///     Path to the image of this container's texture.
	///     Or null if there is no image.
	/// </summary>
	public virtual string ImagePath
	{
		get
		{
			// Each path getter returns null unless the container is valid and has both a texture
			// and an image. Callers must handle null.
			if (!Valid || Texture == null || Texture.Image == null)
				return null;
			return Texture.Image.Path;
		}
	}

	/// <summary>
	///     Path to the alpha image of this container's texture.
	///     Or null if there is no image.
	/// </summary>
	public virtual string ImageAlphaPath
	{
		get
		{
			if (!Valid || Texture == null || Texture.Image == null)
				return null;
			return Texture.Image.AlphaPath;
		}
	}

	/// <summary>
	///     Path to the blend image of this container's texture.
	///     Or null if there is no image.
	/// </summary>
	public virtual string ImageBlendPath
	{
		get
		{
			if (!Valid || Texture == null || Texture.Image == null)
				return null;
			return Texture.Image.BlendPath;
		}
	}

	/// <summary>
	///     Path to the scene file of this container's dynamic texture.
	///     Or null if there is no image.
	/// </summary>
	public virtual string DynamicTextureScenePath
	{
		get
		{
			if (!Valid || Texture == null || Texture.Image == null)
				return null;
			return Texture.Image.DynamicScenePath;
		}
	}

	/// <summary>
	///     Child containers.
	/// </summary>
	public virtual IList<IContainer> Children
	{
		get
		{
			// A new list is built on every access by following NextSibling from FirstChild.
			// Changes to the returned list do not affect the tree.
			IContainer child = null;
			List<IContainer> children = null;
			children = new List<IContainer>();
			child = this.FirstChild;
			while (child != null)
			{
				children.Add(child);
				child = child.NextSibling;
			}
			return children;
		}
	}

	/// <summary>
	///     Returns information about this container.
	/// </summary>
	public override string ToString()
	{
		return Path;
	}

	/// <summary>
	///     Unique identifier for this container.
	/// </summary>
	public virtual int Id
	{
		get
		{
			return this.id;
		}
	}
}

partial class DirectorEvent : IDirectorEvent
{
	private int id;

	public DirectorEvent(int id)
	{
		this.id = id;
	}

	/// <summary>
	///     Name of this event.
	/// </summary>
	public virtual string Name
	{
		get
		{
			string name = null;
			uint frame = 0;
			DirectorEventType type = default(DirectorEventType);
			DirectorEventDirection direction = default(DirectorEventDirection);
			uint duration = 0;
			// Each property calls GetData separately and keeps one field. Reading several
			// properties therefore costs several calls. A failed call yields null, 0 or the enum
			// default.
			return this.GetData(ref name, ref frame, ref type, ref direction, ref duration) ? name : null;
		}
	}

	/// <summary>
	///    Frame at which event occurs.
	/// </summary>
	public virtual uint Frame
	{
		get
		{
			uint frame = 0;
			uint duration = 0;
			DirectorEventType type = default(DirectorEventType);
			DirectorEventDirection direction = default(DirectorEventDirection);
			string name = null;
			return this.GetData(ref name, ref frame, ref type, ref direction, ref duration) ? frame : 0;
		}
	}

	/// <summary>
	///     Duration of the event.
	/// </summary>
	public virtual uint Duration
	{
		get
		{
			uint duration = 0;
			DirectorEventDirection direction = default(DirectorEventDirection);
			DirectorEventType type = default(DirectorEventType);
			uint frame = 0;
			string name = null;
			return this.GetData(ref name, ref frame, ref type, ref direction, ref duration) ? duration : 0;
		}
	}

	/// <summary>
	///     Type of the event.
	/// </summary>
	public virtual DirectorEventType Type
	{
		get
		{
			DirectorEventType type = default(DirectorEventType);
			DirectorEventDirection direction = default(DirectorEventDirection);
			uint duration = 0;
			uint frame = 0;
			string name = null;
			return this.GetData(ref name, ref frame, ref type, ref direction, ref duration) ? type : default(DirectorEventType);
		}
	}

	/// <summary>
	///     Direction of the event.
	/// </summary>
	public virtual DirectorEventDirection Direction
	{
		get
		{
			DirectorEventDirection direction = default(DirectorEventDirection);
			uint duration = 0;
			DirectorEventType type = default(DirectorEventType);
			uint frame = 0;
			string name = null;
			return this.GetData(ref name, ref frame, ref type, ref direction, ref duration) ? direction : default(DirectorEventDirection);
		}
	}

	/// <summary>
	///     Returns information about this director event.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}
}

class DirectorSoundClip : IDirectorSoundClip
{
	private uint frame;
	private float start;
	private float end;
	private string filename;

	/// <summary>
	/// Filenames containing "\data\audio\" after position 0 are trimmed to start at "audio\": the
	/// Substring skips six characters, the length of "\data\". A match at position 0 leaves the
	/// name unchanged.
	/// </summary>
	public DirectorSoundClip(int id,float frame,float start,float end,string filename)
	{
		// The fractional part of the frame is dropped by the cast, so 12.9 becomes frame 12. A
		// negative frame gives an undefined uint result in an unchecked context.
		this.frame = (uint)frame;
		this.start = start;
		this.end = end;
		var i = filename.IndexOf(@"\data\audio\");
		if (i > 0)
			this.filename = filename.Substring(i + 6);
		else
			this.filename = filename;
	}

	/// <summary>
	///     File containing the sound; relative to data directory.
	/// </summary>
	public virtual string FileName
	{
		get
		{
			return filename;
		}
	}

	/// <summary>
	///     Frame at which starts to play.
	/// </summary>
	public virtual uint Frame
	{
		get
		{
			return frame;
		}
	}

	/// <summary>
	///     Duration.
	/// </summary>
	public virtual uint Duration
	{
		get
		{
			// The difference is taken in double and then truncated, so start 1.5 and end 4.2 give
			// a duration of 2. If end is before start, the negative value cast to uint is
			// undefined in an unchecked context.
			return (uint)((double)end - start);
		}
	}

	/// <summary>
	///     Number of seconds where the clip starts.
	/// </summary>
	public virtual float ClipStartOffset
	{
		get
		{
			return start;
		}
	}

	/// <summary>
	///     Number of seconds where the clip ends.
	/// </summary>
	public virtual float ClipEndOffset
	{
		get
		{
			return end;
		}
	}

	/// <summary>
	///     Returns information about this director sound clip.
	/// </summary>
	public override string ToString()
	{
		return FileName;
	}

}

class DirectorSoundClipReader
{
    private int index;
	private string data;

    public DirectorSoundClipReader(string data)
    {
		this.data = data;
		this.index = 0;
    }

    /// <summary>
    /// Each record is read in this fixed order: an int, three floats as start, end and frame, then
    /// two brace-wrapped strings. The fields are separated by single spaces. Returns null only once
    /// the index has reached the end of the data.
    /// </summary>
    public DirectorSoundClip Read()
    {
        if (index >= data.Length)
            return null;
		var i = ReadInt();
		float start = ReadFloat();
		float end = ReadFloat();
		float frame = ReadFloat();
		string file = ReadFilename();
		// The second brace-wrapped field is read only to advance past it; its value is discarded.
		string id = ReadFilename();

		return new DirectorSoundClip(i,frame,start,end,file);
    }

	/// <summary>
	/// Reads up to the next space and moves the index past it. If no space follows, IndexOf returns
	/// -1 and Substring throws. The text is parsed with the current culture.
	/// </summary>
	public int ReadInt()
	{
        int j = data.IndexOf(' ', index);
		var ret = int.Parse(data.Substring(index, j - index));
        index = j + 1;
		return ret;
	}

	/// <summary>
	/// Parsed with the invariant culture, so a decimal point is expected whatever the machine's
	/// culture. The same missing-space rule applies as for ReadInt.
	/// </summary>
	public float ReadFloat()
	{
        int j = data.IndexOf(' ', index);
		var ret = float.Parse(data.Substring(index, j - index), System.Globalization.CultureInfo.InvariantCulture);
        index = j + 1;
		return ret;
	}

	/// <summary>
	/// Assumes the current character is an opening brace, which is skipped. Reads up to the next
	/// '}', then skips that brace and one separator, hence index + 2. A filename that itself
	/// contains '}' is cut short. A missing '}' makes Substring throw.
	/// </summary>
	public string ReadFilename()
	{
        int closeBrace = data.IndexOf('}', index);
        string filename = data.Substring(index + 1, closeBrace - index - 1);
    
        index = closeBrace + 2;
        return filename;
	}
}

partial class DirectorSoundTrack : IDirectorSoundTrack
{
	private int channel;
	private int id;
	private List<IDirectorSoundClip> clips;

	/// <summary>
	///     Name of the sound track.
	/// </summary>
	public virtual string Name
	{
		get
		{
			return "Track " + channel.ToString();
		}
	}

	/// <summary>
	///     Channel of this track.
	/// </summary>
	public virtual int Channel
	{
		get
		{
			return channel;
		}
	}

	/// <summary>
	///     Sound clips.
	/// </summary>
	public virtual IList<IDirectorSoundClip> Clips
	{
		get
		{
			return this.clips;
		}
	}

	/// <summary>
	///     Returns information about this director sound track.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}

}

partial class Director : IDirector
{
	private IScene scene;
	private int id;

	/// <summary>
	///     Parent scene.
	/// </summary>
	public virtual IScene Scene
	{
		get
		{
			return this.scene;
		}
	}

	/// <summary>
	///     Returns information about this director.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}
}

partial class Stage : IStage
{
	private int id;
	private IScene scene;

	/// <summary>
	///     Parent scene.
	/// </summary>
	public virtual IScene Scene
	{
		get
		{
			return this.scene;
		}
	}
}

partial class CurrentScene : IScene
{
	private int id;
	private unsafe CPathRename* exporter;
	private string scenePath;

	/// <summary>
	///     File name of this scene.
	/// </summary>
	public virtual string Path
	{
		get
		{
			return this.scenePath;
		}
	}

	/// <summary>
	///     Returns information about this scene.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}

	/// <summary>
	///     Returns a container at a path.
	/// </summary>
	public virtual IContainer GetContainer(string path)
	{
		// The path is a '/'-separated list of 1-based sibling positions, one per tree level. For
		// example, "2/3" takes the second root-level node, then the third child of that node.
		IContainer node = null;
		int i;
		string[] parts = null;
		node = this.Root;
		// Root is dereferenced without a null check, so a null Root throws here.
		if (!node.Valid)
			return null;
		char[] splitChar = new char[1];
		splitChar[0] = '/';
		parts = path.Split(splitChar);
		
		for (i = 0; i < parts.Length; i++)
		{
			// A value of 1 or less selects the first sibling at that level. A non-numeric part
			// makes int.Parse throw.
			int idx = int.Parse(parts[i]);
			while (node != null)
			{
				idx = idx - 1;
				if (idx <= 0)
					break;
				// If the position runs past the last sibling, node becomes null, and null is
				// returned for the whole path.
				node = node.NextSibling;
			}
			// Steps down only between levels. The last part leaves node on the sibling it
			// selected, not on that sibling's first child.
			if (node != null && i + 1 < parts.Length)
				node = node.FirstChild;
		}
		return node;
	}

	/// <summary>
	///     Removes all files attached to a scene.
	/// </summary>
	public virtual unsafe void RemoveAllFiles()
	{
	    // With no native exporter attached, this does nothing rather than passing a null pointer
	    // to native code.
	    if (exporter == null)
		   return;
	    Module1.CPathRename_Reset(exporter);
	}

	/// <summary>
	///     Closes scene.
	/// </summary>
	public virtual void Close()
	{
	}
}

partial class Scene : IScene
{
	private unsafe CPathRename* exporter;
	private string scenePath;

	public unsafe Scene(CPathRename* exporter, string scenePath)
	{
		this.exporter = exporter;
		this.scenePath = scenePath;
	}

	/// <summary>
	///     File name of this scene.
	/// </summary>
	public virtual string Name
	{
		get
		{
			return this.scenePath;
		}
	}

	/// <summary>
	///     File path to this scene.
	/// </summary>
	public virtual string Path
	{
		get
		{
			return this.scenePath;
		}
	}

	/// <summary>
	///     Returns true if scene has a plugin attached.
	///     <note>
	///         Since scenes have no plugins in I2, this function always returns false.
	///     </note>
	/// </summary>
	/// <param name="pluginName">Name of the plugin to test e.g. "Dynamic Texture"</param>
	[return:MarshalAs(UnmanagedType.U1)]
	public virtual bool HasPlugin(string pluginName)
	{
		return false;
	}

	/// <summary>
	///     Retrieves a plugin value.
	///     <note>
	///         Since scenes have no plugins in I2, this function always returns null.
	///     </note>
	/// </summary>
	/// <param name="pluginName">Name of the plugin e.g. "Dynamic Texture"</param>
	/// <param name="paramName">Name of the parameter to read e.g. "Height"</param>
	/// <seealso cref="IContainer.GetPluginValue(string,string)"/>
	public virtual object GetPluginValue(string pluginName, string paramName)
	{
		return null;
	}

	/// <summary>
	///     Changes a plugin value.
	///     <note>
	///         Since scenes have no plugins in I2, this function always returns false.
	///     </note>
	/// </summary>
	/// <param name="pluginName">Name of the plugin e.g. "Dynamic Texture"</param>
	/// <param name="paramName">Name of the parameter to change e.g. "Height"</param>
	/// <param name="value">New value</param>
	[return:MarshalAs(UnmanagedType.U1)]
	public virtual bool SetPluginValue(string pluginName, string paramName, object value)
	{
		return false;
	}

	/// <summary>
	///     True if scene is valid.
	/// </summary>
	public virtual bool Valid
	{
		[return:MarshalAs(UnmanagedType.U1)]
		get
		{
			return true;
		}
	}

	/// <summary>
	///     Stage.
	/// </summary>
	public virtual IStage Stage
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	///     Returns information about this scene.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}

	/// <summary>
	///     Returns a container at a path.
	/// </summary>
	public virtual IContainer GetContainer(string path)
	{
		// Uses the same 1-based path walk as CurrentScene.GetContainer; keep the two in step.
		IContainer node = null;
		int i;
		string[] parts = null;
		node = this.Root;
		if (!node.Valid)
			return null;
		char[] splitChar = new char[1];
		splitChar[0] = '/';
		parts = path.Split(splitChar);
		
		for (i = 0; i < parts.Length; i++)
		{
			int idx = int.Parse(parts[i]);
			while (node != null)
			{
				idx = idx - 1;
				if (idx <= 0)
					break;
				node = node.NextSibling;
			}
			if (node != null && i + 1 < parts.Length)
				node = node.FirstChild;
		}
		return node;
	}

	/// <summary>
	///     Attaches a file to this container.
	/// </summary>
	public virtual void AddFile(string fileName)
	{
	}

	/// <summary>
	///     Removes the file from this container.
	/// </summary>
	public virtual void RemoveFile(string fileName)
	{
	}

	/// <summary>
	///     Removes all files attached to a scene.
	/// </summary>
	public virtual void RemoveAllFiles()
	{
	}
}

public partial class I2SceneExporter : ISceneExporter
{
	private unsafe CPathRename* exporter;
	private SharpSceneExport.SharpSceneExport sharpExporter;
	private CurrentScene scene;

	/// <summary>
	///     The current scene opened by the exporter.
	/// </summary>
	public virtual IScene Scene
	{
		get
		{
			return scene;
		}
	}

	/// <summary>
	///     Saves selected nodes.
	/// </summary>
	/// <param name="path">File path to save export to.</param>
	/// <param name="x">Left.</param>
	/// <param name="y">Bottom.</param>
	/// <param name="width">Width of export region.</param>
	/// <param name="height">Height of export region.</param>
	/// <returns>The text returned by the exporter.</returns>
	public string Save(string path, float x, float y, float width, float height)
	{
		return sharpExporter.Save(path,x,y,width,height);
	}

	/// <summary>
	///     Dumps the tree structure.
	/// </summary>
	/// <seealso cref="DumpFull"/>
	public void Dump()
	{
		sharpExporter.Dump();
	}

	/// <summary>
	///     Dumps the full tree structure.
	/// </summary>
	/// <seealso cref="Dump"/>
	public void DumpFull()
	{
		sharpExporter.DumpFull();
	}

	/// <summary>
	///     Repairs textures of the scene.
	/// </summary>
	public void FixTextures()
	{
		sharpExporter.FixTextures();
	}

	/// <summary>
	///     Gets the path for a file that is renamed.
	/// </summary>
	/// <param name="oldPath">Old path of the file.</param>
	/// <param name="newPath">New path of the file.</param>
	/// <returns>The resulting path.</returns>
	public string SDPath(string oldPath, string newPath)
	{
		return sharpExporter.SDPath(oldPath, newPath);
	}

	/// <summary>
	///     Opens a scene.
	/// </summary>
	/// <param name="path">File path formatted relative to the scene data directory.</param>
	public virtual unsafe IScene GetScene(string path)
	{
		// Each call wraps the shared native exporter pointer in a new Scene; the pointer is not
		// copied or owned by the Scene.
		return new Scene(exporter,path);
	}
}
