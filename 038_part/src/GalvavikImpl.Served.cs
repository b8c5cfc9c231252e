/*
 * Gives the remote objects their behaviour inside this service. ImageImpl is a plain record of an
 * id, an engine path and a pixel size, filled once by the service's OpenImage, which reads the
 * size from the file and takes the id from a shared counter. DirectoryImpl turns an engine path
 * into a disk path with DiskPath, which OpenImage also uses, and lists the disk folder as new
 * DirectoryImpl and FileImpl objects whose engine paths Child builds. Every other member here
 * throws the NotSupportedException made by GalvavikRemotingService.NotServed, getters and setters
 * alike, so any walk of the scene graph stops at its first step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvavik.Remoting;
using IO = System.IO;

// The members that the engine serves. Images and the data folders are served from the engine's
// data folder on disk (GalvavikRemotingService.DataPath); the scene graph, fonts and functions live
// only inside a running engine, so here they throw NotSupportedException.

#region simple remote objects

public partial class ImageImpl
{
  /// <summary>
  /// OpenImage passes the engine path it was given, e.g. "IMAGE*maps/europe", not the file it found
  /// on disk; open starts true and only Close clears it.
  /// </summary>
  string location;
  Vector2i size;
  bool open = true;

  /// <summary>
  /// OpenImage calls this with the next value of its counter, the first being 1, and with the width
  /// and height read from the image file; the id itself goes to the constructor that takes only the
  /// id.
  /// </summary>
  public ImageImpl(int id, string location, Vector2i size) : this(id)
  {
    this.location = location;
    this.size = size;
  }

  /// <summary>
  /// Valid turns false after Close and never back; Size and Location keep answering after Close,
  /// and a second Close changes nothing.
  /// </summary>
  public override bool Valid { get { return open; } }
  public override Vector2i Size { get { return size; } }
  public override string Location { get { return location; } }
  public override void Close() { open = false; }
}

public partial class FontImpl
{
  /// <summary>
  /// A font can't be opened here either (OpenFont throws), so each of these members throws a fresh
  /// NotSupportedException instead of answering.
  /// </summary>
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override bool HasCharacter(char c) { throw GalvavikRemotingService.NotServed(); }
  public override void Close() { throw GalvavikRemotingService.NotServed(); }
}

#endregion

#region functions

public partial class FunctionImpl
{
  /// <summary>
  /// The PluginParameter overloads and the string-keyed overloads of Get and Set all throw, so no
  /// overload can stand in for another.
  /// </summary>
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override string Type { get { throw GalvavikRemotingService.NotServed(); } }
  public override IEnumerable<string> ParameterNames { get { throw GalvavikRemotingService.NotServed(); } }
  public override bool Get(PluginParameter param) { throw GalvavikRemotingService.NotServed(); }
  public override bool Set(PluginParameter param) { throw GalvavikRemotingService.NotServed(); }
  public override object Get(string param) { throw GalvavikRemotingService.NotServed(); }
  public override bool Set(string param, object value) { throw GalvavikRemotingService.NotServed(); }
}

public partial class PositionImpl
{
  /// <summary>
  /// Position, Rotation, Scaling and Center share this shape: reading or assigning Value and
  /// reading Animation throw, and so does Valid, so a caller can't test validity first to avoid the
  /// exception.
  /// </summary>
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override Vector3f Value { get { throw GalvavikRemotingService.NotServed(); } set { throw GalvavikRemotingService.NotServed(); } }
  public override Animation Animation { get { throw GalvavikRemotingService.NotServed(); } }
}

public partial class RotationImpl
{
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override Vector3f Value { get { throw GalvavikRemotingService.NotServed(); } set { throw GalvavikRemotingService.NotServed(); } }
  public override Animation Animation { get { throw GalvavikRemotingService.NotServed(); } }
}

public partial class ScalingImpl
{
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override Vector3f Value { get { throw GalvavikRemotingService.NotServed(); } set { throw GalvavikRemotingService.NotServed(); } }
  public override Animation Animation { get { throw GalvavikRemotingService.NotServed(); } }
}

public partial class CenterImpl
{
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override Vector3f Value { get { throw GalvavikRemotingService.NotServed(); } set { throw GalvavikRemotingService.NotServed(); } }
  public override Animation Animation { get { throw GalvavikRemotingService.NotServed(); } }
}

public partial class AlphaImpl
{
  /// <summary>
  /// Alpha has no Animation member here; its float Value throws on read and on write like the
  /// vector values above.
  /// </summary>
  public override bool Valid { get { throw GalvavikRemotingService.NotServed(); } }
  public override float Value { get { throw GalvavikRemotingService.NotServed(); } set { throw GalvavikRemotingService.NotServed(); } }
}

#endregion

#region containers

public partial class ContainerImpl
{
  /// <summary>
  /// Shortens the throws below; the exception is only built here, and since .NET fills the stack
  /// trace when an exception is thrown, the trace starts at the member that threw it.
  /// </summary>
  static Exception NotServed() { return GalvavikRemotingService.NotServed(); }

  /// <summary>
  /// Every member from here to the end of the class throws, setters included, so a served container
  /// can't be read, edited, moved, copied or deleted, and its tree links (Next, Up, Down and the
  /// rest) can't be followed.
  /// </summary>
  public override bool Valid { get { throw NotServed(); } }
  public override bool Edited { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool Active { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool Show { get { throw NotServed(); } set { throw NotServed(); } }
  public override string Name { get { throw NotServed(); } set { throw NotServed(); } }
  public override Container Next { get { throw NotServed(); } }
  public override Container Previous { get { throw NotServed(); } }
  public override Container Up { get { throw NotServed(); } }
  public override Container Down { get { throw NotServed(); } }
  public override Container ForceUp { get { throw NotServed(); } }
  public override Container ForceDown { get { throw NotServed(); } }
  public override Container CreateNext() { throw NotServed(); }
  public override Container CreatePrevious() { throw NotServed(); }
  public override Container CreateDown() { throw NotServed(); }
  public override void DeleteFromTree() { throw NotServed(); }
  public override void DeleteChildrenFromTree() { throw NotServed(); }
  public override void Move(Container target, TargetLocation where) { throw NotServed(); }
  public override void Copy(Container target, TargetLocation where) { throw NotServed(); }
  public override void Copy(Container target) { throw NotServed(); }
  public override Position Position { get { throw NotServed(); } set { throw NotServed(); } }
  public override Rotation Rotation { get { throw NotServed(); } set { throw NotServed(); } }
  public override Scaling Scaling { get { throw NotServed(); } set { throw NotServed(); } }
  public override Center Center { get { throw NotServed(); } set { throw NotServed(); } }
  public override Alpha Alpha { get { throw NotServed(); } set { throw NotServed(); } }
  public override Key Key { get { throw NotServed(); } set { throw NotServed(); } }
  public override Material Material { get { throw NotServed(); } set { throw NotServed(); } }
  public override Geometry Geometry { get { throw NotServed(); } set { throw NotServed(); } }
  public override Texture Texture { get { throw NotServed(); } set { throw NotServed(); } }
  public override Projector Projector { get { throw NotServed(); } set { throw NotServed(); } }
  public override ProjectionTarget ProjectionTarget { get { throw NotServed(); } set { throw NotServed(); } }
  public override Expert Expert { get { throw NotServed(); } set { throw NotServed(); } }
  public override Mask Mask { get { throw NotServed(); } set { throw NotServed(); } }
  public override MaskTarget MaskTarget { get { throw NotServed(); } set { throw NotServed(); } }
  public override ClipperTarget ClipperTarget { get { throw NotServed(); } set { throw NotServed(); } }
  public override WindowMask WindowMask { get { throw NotServed(); } set { throw NotServed(); } }
  public override GeoReference GeoReference { get { throw NotServed(); } set { throw NotServed(); } }
  public override ContainerFx ContainerFx { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool AlphaActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool KeyActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool GeometryActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool ExpertActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool MaskActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool MaskTargetActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool ClipperTargetActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool WindowMaskActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool GeoReferenceActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool ContainerFxActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override Vector3f AbsolutePosition { get { throw NotServed(); } }
  public override Vector3f AbsoluteRotation { get { throw NotServed(); } }
  public override Vector3f AbsoluteScaling { get { throw NotServed(); } }
  public override Matrix4x4 Transformation { get { throw NotServed(); } set { throw NotServed(); } }
  public override Matrix4x4 TransformationInverse { get { throw NotServed(); } }
  public override IEnumerable<Function> Functions { get { throw NotServed(); } }
  public override GeoReference GetClosestGeoReference(bool searchTree) { throw NotServed(); }
  public override void SetTexture(int id, Texture texture) { throw NotServed(); }
  public override Texture GetTexture(int id) { throw NotServed(); }
  public override Function GetFunction(String name) { throw NotServed(); }
  public override Function CreateFunction(String name) { throw NotServed(); }
  public override bool DeleteFunction(String name) { throw NotServed(); }
  public override bool Open { get { throw NotServed(); } }
}

public partial class SceneImpl
{
  /// <summary>
  /// Same forwarding as in ContainerImpl; Root throws, so the scene graph can't be entered from a
  /// scene either.
  /// </summary>
  static Exception NotServed() { return GalvavikRemotingService.NotServed(); }

  public override bool Valid { get { throw NotServed(); } }
  public override string Name { get { throw NotServed(); } }
  public override Container Root { get { throw NotServed(); } }
  public override Stage Stage { get { throw NotServed(); } }
  public override Material BackgroundColor { get { throw NotServed(); } set { throw NotServed(); } }
  public override Texture BackgroundImage { get { throw NotServed(); } set { throw NotServed(); } }
  public override bool BackgroundImageActive { get { throw NotServed(); } set { throw NotServed(); } }
  public override AlphaClearValues AlphaClearValue { get { throw NotServed(); } set { throw NotServed(); } }
  /// <summary>
  /// Alpha is set-only on a scene, and setting it throws like every other member.
  /// </summary>
  public override float Alpha { set { throw NotServed(); } }
  public override VideoFormat GetVideoFormat(int video) { throw NotServed(); }
  public override void SetVideoFormat(int video, VideoFormat format) { throw NotServed(); }
  public override VideoDownload GetVideoDownload(int video) { throw NotServed(); }
  public override void SetVideoDownload(int video, VideoDownload download) { throw NotServed(); }
  public override int CurrentCamera { get { throw NotServed(); } set { throw NotServed(); } }
  public override IEnumerable<Function> Functions { get { throw NotServed(); } }
  public override Function GetFunction(String name) { throw NotServed(); }
  public override Function CreateFunction(String name) { throw NotServed(); }
  public override bool DeleteFunction(String name) { throw NotServed(); }
}

#endregion

#region directories and files

public partial class CurrentImpl
{
  /// <summary>
  /// Neither the current scene nor the current container can be reached through the service.
  /// </summary>
  public override Scene Scene { get { throw GalvavikRemotingService.NotServed(); } }
  public override Container Container { get { throw GalvavikRemotingService.NotServed(); } }
}

/// <summary>
/// A data folder is named by its engine keyword, and what lies under it as keyword*folder/name,
/// e.g. "IMAGE*maps/europe"; file names carry no extension.
/// </summary>
public partial class DirectoryImpl
{
  /// <summary>
  /// Reads the disk folder on every get: each subfolder becomes a DirectoryImpl whose engine path
  /// is Child of the subfolder's name. ToList makes the read eager, so a missing folder throws when
  /// the property is read, not later during enumeration.
  /// </summary>
  public override IEnumerable<Directory> Directories
  {
    get { return IO.Directory.GetDirectories(DiskPath(path)).Select(d => (Directory)new DirectoryImpl(Child(IO.Path.GetFileName(d)))).ToList(); }
  }

  /// <summary>
  /// Files are named without their extension, so DataPath/image/maps/europe.png under "IMAGE*maps"
  /// becomes "IMAGE*maps/europe"; two files that differ only in extension give two FileImpl objects
  /// with the same path.
  /// </summary>
  public override IEnumerable<File> Files
  {
    get { return IO.Directory.GetFiles(DiskPath(path)).Select(f => (File)new FileImpl(Child(IO.Path.GetFileNameWithoutExtension(f)))).ToList(); }
  }

  /// <summary>
  /// The first level below a keyword is joined with '*', deeper levels with '/': "IMAGE" and "maps"
  /// give "IMAGE*maps", then "IMAGE*maps" and "europe" give "IMAGE*maps/europe".
  /// </summary>
  string Child(string name)
  {
    return path + (path.Contains("*") ? "/" : "*") + name;
  }

  /// <summary>
  /// The folder or file name on disk for an engine path: "IMAGE*maps/europe" is
  /// DataPath/image/maps/europe.
  /// </summary>
  internal static string DiskPath(string path)
  {
    // Splits at the first '*' only, so any later '*' stays in the folder part: "IMAGE*maps/europe"
    // gives "IMAGE" and "maps/europe", and "IMAGE" alone gives one part.
    string[] parts = path.Split(new char[] { '*' }, 2);
    // The keyword is lowercased to find its folder, so "IMAGE" and "image" name the same disk
    // folder.
    string folder = IO.Path.Combine(GalvavikRemotingService.DataPath, parts[0].ToLower());
    // A bare keyword names the data folder itself; otherwise the rest is appended under it as
    // written, '/' separators included.
    return parts.Length == 1 ? folder : IO.Path.Combine(folder, parts[1]);
  }
}

#endregion
