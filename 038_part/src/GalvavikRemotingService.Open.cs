using System;
using System.Linq;
using System.Threading;
using Galvavik.Remoting;
using IO = System.IO;

public partial class GalvavikRemotingService
{
  /// <summary>
  /// The engine's data folder, holding image, scene, geom, font and material; the engine sets it
  /// before it starts the service.
  /// </summary>
  public static string DataPath;

  static int nextId;

  internal static Exception NotServed()
  {
    return new NotSupportedException("Served only by a running engine's scene graph.");
  }

  public override PluginParameter CreatePluginParameter(string pluginName, string pluginParam)
  {
    throw NotServed();
  }

  /// <summary>
  /// Opens an image of the image folder, e.g. "IMAGE*maps/europe", whatever its file extension,
  /// and reads its size from the file.
  /// </summary>
  public override Image OpenImage(string path)
  {
    string name = DirectoryImpl.DiskPath(path);
    string file = IO.Directory.GetFiles(IO.Path.GetDirectoryName(name), IO.Path.GetFileName(name) + ".*").FirstOrDefault();
    if (file == null)
      throw new IO.FileNotFoundException("No image " + path, name);
    using (System.Drawing.Image image = System.Drawing.Image.FromFile(file))
    {
      return new ImageImpl(Interlocked.Increment(ref nextId), path, new Vector2i { X = image.Width, Y = image.Height });
    }
  }

  public override Font OpenFont(string path)
  {
    throw NotServed();
  }

  public override Scene OpenScene(string path)
  {
    throw NotServed();
  }
}
