/*
 * This is the service's remote entry point. Each root property builds a new DirectoryImpl around a
 * fixed root path, and Current builds a new CurrentImpl. Callers therefore get a fresh object on
 * every access and should compare roots by Path, not by reference.
 */
using Galvavik.Remoting;
using System.Diagnostics;

public partial class GalvavikRemotingService : GalvavikRemoteInterface
{
  #region GalvavikRemoteInterface Members

  public GalvavikRemotingService()
  {
    Debug.WriteLine("GalvavikRemotingService::GalvavikRemotingService");
  }

  public override Current Current
  {
    get { return new CurrentImpl(); }
  }

  public override Directory ImageRoot
  {
    get { return new DirectoryImpl("IMAGE"); }
  }

  public override Directory SceneRoot
  {
    get { return new DirectoryImpl("SCENE"); }
  }

  public override Directory GeometryRoot
  {
    get { return new DirectoryImpl("GEOM"); }
  }

  public override Directory FontRoot
  {
    get { return new DirectoryImpl("FONT"); }
  }

  public override Directory MaterialRoot
  {
    get { return new DirectoryImpl("MATERIAL"); }
  }

  public override void Log(string msg)
  {
    // Messages reach only debug output, so they may not show up in builds without the DEBUG
    // symbol.
    Debug.WriteLine(msg);    
  }

  #endregion
}
