using SELREFEN.Util;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
    /// <summary>
    /// A real-time render engine as the playlist manager drives it: it builds the playlist objects
    /// and loads, runs, cancels and unloads them.
    /// </summary>
    public interface IRenderingEngine
    {
        string Name { get; }
        string DataDevice { get; }
        string AudioDevice { get; }
        ulong ConnectionSessionId { get; }

        void ForceConnect();
        void LoadPlaylist(Playlist p);
        void RunPlaylist(Playlist p, DateTimeFrames startTime, long startDelay);
        void CancelPlaylist(Playlist p);
        void CancelPlaylist(Playlist p, DateTimeFrames cancelTime);
        void UnloadPlaylist(Playlist p);
        bool IsUpdateAllowed(Playlist p1, Playlist p2);

        Playlist PlaylistFactory(string id, long duration, ulong sessionId);
        Window WindowFactory(string id, string transition, string scrollWindow, bool immediateReplace);
        Scene SceneFactory(string id, string path, string displayName, string displayBucket, string displayIcon, bool hideInTransition);
        DataReference DataReferenceFactory(string name, string type, string key, string template);
    }
}
