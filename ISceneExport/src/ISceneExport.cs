/*
 * Declares what an exporter sees of an engine scene: ISceneExporter hands over the open IScene and
 * a log, the scene leads to its root IContainer and to an IStage of directors, and containers lead
 * on to each other, to their texture's IImage, to their plugin values and to engine commands.
 * Directors carry pause and stop events and sound tracks of clips, timed with unsigned integers.
 */
using System.Collections.Generic;

namespace ISceneExport
{
    /// <summary>
    /// What the engine's scene plug-in gives the exporter: the open scene and the engine's log.
    /// </summary>
    public interface ISceneExporter
    {
        IScene Scene { get; }
        void Log(string msg);
    }

    public interface IScene
    {
        bool Valid { get; }
        string Name { get; }
        /// <summary>
        ///     File path of the scene without extension; the export files are named after it.
        /// </summary>
        string Path { get; }
        IContainer Root { get; }
        IStage Stage { get; }
        /// <summary>
        ///     Container at a '/'-separated list of 1-based sibling positions, e.g. "1/2".
        /// </summary>
        IContainer GetContainer(string path);
        void AddFile(string fileName);
        bool HasPlugin(string pluginName);
        object GetPluginValue(string pluginName, string paramName);
    }

    public interface IContainer
    {
        bool Valid { get; }
        int Id { get; }
        string Name { get; }
        string Path { get; }
        /// <summary>
        /// The tree can be walked either through the linked members Parent, FirstChild and
        /// NextSibling or through the Children list.
        /// </summary>
        IContainer Parent { get; }
        IContainer FirstChild { get; }
        IContainer NextSibling { get; }
        IList<IContainer> Children { get; }
        bool Visible { get; }
        ITexture Texture { get; }
        string ImagePath { get; }
        string ImageAlphaPath { get; }
        string ImageBlendPath { get; }
        string DynamicTextureScenePath { get; }
        string GeomPath { get; }
        string GeomPlugin { get; }
        string FontPath { get; }
        IDirector Director { get; }
        bool HasPlugin(string pluginName);
        object GetPluginValue(string pluginName, string paramName);
        /// <summary>
        /// Plugin values travel as object, so callers cast what GetPluginValue returns;
        /// SetPluginValue reports its outcome as a bool.
        /// </summary>
        bool SetPluginValue(string pluginName, string paramName, object value);
        /// <summary>
        ///     Sends an engine command, e.g. "-1 scene*TREE*#12*IMAGE SET IMAGE*folder/name".
        /// </summary>
        bool SendCmd(string cmd);
    }

    public interface ITexture
    {
        IImage Image { get; }
    }

    public interface IImage
    {
        string Path { get; }
        string AlphaPath { get; }
        string BlendPath { get; }
        string DynamicScenePath { get; }
        int Width { get; }
        int Height { get; }
    }

    public interface IStage
    {
        IList<IDirector> Directors { get; }
        IDirector FindDirector(string name);
    }

    public interface IDirector
    {
        string Name { get; }
        /// <summary>
        /// Start and Duration here, and Frame and Duration on events and clips, are unsigned, so
        /// none of them can be negative.
        /// </summary>
        uint Start { get; }
        uint Duration { get; }
        IList<IDirectorEvent> Events { get; }
        IList<IDirectorSoundTrack> Tracks { get; }
    }

    public enum DirectorEventType
    {
        Pause,
        Stop,
    }

    public enum DirectorEventDirection
    {
        Forward,
        Backward,
    }

    public interface IDirectorEvent
    {
        string Name { get; }
        uint Frame { get; }
        uint Duration { get; }
        DirectorEventType Type { get; }
        DirectorEventDirection Direction { get; }
    }

    public interface IDirectorSoundTrack
    {
        int Channel { get; }
        IList<IDirectorSoundClip> Clips { get; }
    }

    public interface IDirectorSoundClip
    {
        string FileName { get; }
        uint Frame { get; }
        uint Duration { get; }
        /// <summary>
        /// Clip offsets are float, unlike the unsigned frame and duration counts.
        /// </summary>
        float ClipStartOffset { get; }
        float ClipEndOffset { get; }
    }
}
