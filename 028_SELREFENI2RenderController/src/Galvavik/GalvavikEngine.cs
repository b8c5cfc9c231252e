using System;
using System.Linq;
using SELREFEN.Util;

namespace SELREFEN.I2.RenderController.Galvavik
{
  /// <summary>
  /// Adapter from the generic rendering-engine interface to the Galvavik connection; playlist work is
  /// handed to the playlist object itself.
  /// </summary>
  public class GalvavikEngine : RenderingEngines.IRenderingEngine
  {
    /// <summary>
    /// GalvavikConnection instance corresponding to this machine
    /// </summary>
    private GalvavikConnection connection;

    /// <summary>
    /// Constructor
    /// </summary>
    public GalvavikEngine()
    {
      // Every engine object shares the one connection from GalvavikConnection.Instance().
      connection = GalvavikConnection.Instance();
    }

    /// <summary>
    /// The finalizer closes the shared connection, so disposing of any one GalvavikEngine closes it for
    /// every other holder of the same instance.
    /// </summary>
    ~GalvavikEngine()
    {
      if (connection != null)
      {
        connection.Close();
      }
    }

    #region IRenderingEngine Members

    public string Name
    {
      get { return connection.Name; }
    }

    public string DataDevice
    {
      get { return connection.DataDevice; }
    }

    public string AudioDevice
    {
      get { return connection.AudioDevice; }
    }

    public ulong ConnectionSessionId
    {
      get { return connection.ConnectionSessionId; }
    }

    public void ForceConnect()
    {
      connection.SendForceConnect();
    }

    public void LoadPlaylist(RenderingEngines.Playlist p)
    {
      p.Load();
    }

    public void RunPlaylist(RenderingEngines.Playlist p, SELREFEN.Util.DateTimeFrames startTime, long startDelay)
    {
      p.Run(startTime, startDelay);
    }

    public void CancelPlaylist(RenderingEngines.Playlist p)
    {
      // Unloads right after the cancel; the overload that takes a time only cancels and leaves the
      // playlist loaded.
      p.Cancel();
      p.Unload();
    }

    public void CancelPlaylist(RenderingEngines.Playlist p, SELREFEN.Util.DateTimeFrames cancelTime)
    {
      p.Cancel(cancelTime);
    }

    public void UnloadPlaylist(RenderingEngines.Playlist p)
    {
      p.Unload();
    }

    /// <summary>
    /// An update is allowed only when every window of the first playlist is on the configured
    /// update list and both playlists compare equal. An empty window list passes the first check.
    /// </summary>
    public bool IsUpdateAllowed(RenderingEngines.Playlist p1, RenderingEngines.Playlist p2)
    {
      foreach (RenderingEngines.Window w in p1.WindowList)
      {
        if (!SELREFEN.I2.Util.Config.RenderLayerUpdateList.Contains(w.Id))
        {
          return false;
        }
      }

      // Both casts throw InvalidCastException if either playlist is not a GalvavikPlaylist.
      return (GalvavikPlaylist)p1 == (GalvavikPlaylist)p2;
    }

    public RenderingEngines.Playlist PlaylistFactory(string id, long duration, ulong sessionId)
    {
      return new GalvavikPlaylist(id, duration, sessionId);
    }

    public RenderingEngines.Window WindowFactory(string id, string transition, string scrollWindow, bool immediateReplace)
    {
      return new GalvavikWindow(id, transition, scrollWindow, immediateReplace);
    }

    public RenderingEngines.Scene SceneFactory(string id, string path, string displayName, string displayBucket, string displayIcon, bool hideInTransition)
    {
      // The argument order differs from this method's parameters; GalvavikScene takes the display
      // fields first.
      return new GalvavikScene(displayName, displayBucket, displayIcon, id, path, hideInTransition);
    }

    /// <summary>
    /// The name must have exactly four dot-separated parts, and the first part picks the concrete
    /// type. For example, "DataText.a.b.c" gives a GalvavikDataText, while "DataText.a.b" throws. The
    /// match is case-sensitive.
    /// </summary>
    public RenderingEngines.DataReference DataReferenceFactory(string name, string type, string key, string template)
    {
      // A null name throws NullReferenceException here, before the validation below.
      string[] parts = name.Split(new char[] { '.' });

      if (parts.Length != 4) throw new ApplicationException(String.Format("Invalid DataReference Name '{0}'. It must have four parts.", name));

      string dataReferenceType = parts[0];

      RenderingEngines.DataReference dataReference = null;

      switch (dataReferenceType)
      {
        case "DataObject":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikDataObject(name, type, key, template);
          break;
        case "DataImage":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikDataImage(name, type, key, template);
          break;
        case "Data3DObject":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikData3DObject(name, type, key, template);
          break;
        case "DataText":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikDataText(name, type, key, template);
          break;
        case "DataTable":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikDataTable(name, type, key, template);
          break;
        case "ImageClip":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikImageClip(name, type, key, template);
          break;
        case "CWMClient":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikCWMClient(name, type, key, template);
          break;
        case "MoGalvavik":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikMoGalvavik(name, type, key, template);
          break;
        case "PlaylistScroller":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikPlaylistScrollerRef(name, type, key, template);
          break;
        case "ExternalImage":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikExternalImage(name, type, key, template);
          break;
        case "DesignAutoLayout":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikDesignAutoLayout(name, type, key, template);
          break;
        case "SingleClipAudio":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikSingleClipAudio(name, type, key, template);
          break;
        case "MultipleClipAudio":
          dataReference = new SELREFEN.I2.RenderController.Galvavik.DataRef.GalvavikMultipleClipAudio(name, type, key, template);
          break;
        default:
          dataReference = null;
          break;
      }

      // Every unmatched type leaves the reference null, so the unknown-type error is raised in one
      // place.
      if (dataReference == null) throw new ApplicationException(String.Format("Unknown DataReference Type '{0}'. Cannot process DataReference '{1}'.", dataReferenceType, name));

      return dataReference;
    }

    #endregion
  }
}
