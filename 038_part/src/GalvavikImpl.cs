using System;
using Galvavik.Remoting;

#region simple remote objects

public partial class ImageImpl : Image
{
  int id;

  /// <summary>
  /// The id is stored unchanged, with no range check, so any int, including zero or a negative
  /// value, becomes the Id.
  /// </summary>
  public ImageImpl(int id)
  {
    this.id = id;
  }

  #region Image Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

public partial class FontImpl : Font
{
  int id;
  /// <summary>
  /// Location returns this exactly as passed in, so a null location stays null.
  /// </summary>
  string loc;

  public FontImpl(int id, string loc)
  {
    this.id = id;
    this.loc = loc;
  }

  #region Font Members

  public override int Id
  {
    get { return id; }
  }

  public override string Location
  {
    get { return loc; }
  }
  #endregion
}

#endregion

#region functions

public partial class FunctionImpl : Function
{
  int id;

  public FunctionImpl(int id)
  {
    this.id = id;
  }

  #region Function Members

  public override int Id
  {
    get { return id; }
  }

  #endregion
}

public partial class PositionImpl : Position
{
  int id;

  public PositionImpl(int id)
  {
    this.id = id;
  }

  #region Position Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

public partial class RotationImpl : Rotation
{
  int id;

  public RotationImpl(int id)
  {
    this.id = id;
  }

  #region Rotation Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

public partial class ScalingImpl : Scaling
{
  int id;

  public ScalingImpl(int id)
  {
    this.id = id;
  }

  #region Scaling Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

public partial class CenterImpl : Center
{
  int id;

  public CenterImpl(int id)
  {
    this.id = id;
  }

  #region Center Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

public partial class AlphaImpl : Alpha
{
  int id;

  public AlphaImpl(int id)
  {
    this.id = id;
  }

  #region Alpha Members

  public override int Id
  {
    get { return id; }
  }
  #endregion
}

#endregion

#region containers

public partial class ContainerImpl : Container
{
  int id;

  public ContainerImpl(int id)
  {
    this.id = id;
  }

  #region Container Members

  public override int Id
  {
    get { return id; }
  }

  /// <summary>
  /// Passes the function's Type to the DeleteFunction overload that takes that type and returns
  /// that call's result; a null func throws NullReferenceException before any deletion is tried.
  /// </summary>
  public override bool DeleteFunction(Function func)
  {
    return DeleteFunction(func.Type);
  }

  #endregion
}

public partial class SceneImpl : Scene
{
  int id;

  public SceneImpl(int id)
  {
    this.id = id;
  }

  #region Container Members

  public override int Id
  {
    get { return id; }
  }
  #endregion

  #region Scene Members

  /// <summary>
  /// Scenes show by name wherever they are turned into a string, such as in list displays or debug
  /// output.
  /// </summary>
  public override string ToString()
  {
    return Name;
  }

  /// <summary>
  /// Like ContainerImpl, this deletes by the function's Type rather than by the function object,
  /// and a null func throws.
  /// </summary>
  public override bool DeleteFunction(Function func)
  {
    return DeleteFunction(func.Type);
  }
  
  #endregion
}

#endregion

#region directories and files

public partial class CurrentImpl : Current
{
}

public partial class DirectoryImpl : Directory
{
  string path;

  public DirectoryImpl(string path)
  {
    this.path = path;
  }

  public override string Path
  {
    get { return path; }
  }

  /// <summary>
  /// Always null, so callers that need a label must use Path.
  /// </summary>
  public override string Name
  {
    get { return null; }
  }
}

public class FileImpl : File
{
  string path;

  public FileImpl(string path)
  {
    this.path = path;
  }

  public override string Path
  {
    get { return path; }
  }

  /// <summary>
  /// Like DirectoryImpl, this gives no name, and only Path identifies the file.
  /// </summary>
  public override string Name
  {
    get { return null; }
  }
}

#endregion
