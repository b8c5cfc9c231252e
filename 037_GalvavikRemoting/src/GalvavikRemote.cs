/*
 * Declares an abstract object model for driving a host across a .NET remoting boundary, with
 * GalvavikRemoteInterface as the entry point from which everything else is reached. Classes
 * deriving from MarshalByRefObject travel as proxies, so each property read, write or call runs on
 * the object behind the proxy. The [Serializable] types Vector2i, Vector3f and Matrix4x4 are
 * copied by value. A client usually goes from Current or an opened Scene to a Container, walks the
 * tree through its links, and reads or edits per-container aspects and named Functions. Image and
 * Font hold resources that their Dispose releases by calling Close.
 */
using System;
using System.Collections.Generic;

namespace Galvavik.Remoting
{
    public abstract class GalvavikRemoteInterface: System.MarshalByRefObject
    {
        public abstract Current Current { get; }
        /// <summary>
        /// Takes a plugin name and a parameter string and returns a PluginParameter, the holder
        /// type that Function.Get and Function.Set accept.
        /// </summary>
        public abstract PluginParameter CreatePluginParameter(string pluginName, string pluginParam);

        /// <summary>
        /// Each root is the top of a tree that is walked through Directory.Directories and
        /// Directory.Files.
        /// </summary>
        public abstract Directory ImageRoot { get; }
        public abstract Directory SceneRoot { get; }
        public abstract Directory GeometryRoot { get; }
        public abstract Directory FontRoot { get; }
        public abstract Directory MaterialRoot { get; }

        /// <summary>
        /// Each open call hands back a remote object; Image and Font implement IDisposable, so a
        /// using block closes them when the block ends.
        /// </summary>
        public abstract Image OpenImage(string path);
        public abstract Font OpenFont(string path);
        public abstract Scene OpenScene(string path);

        public abstract void Log(string msg);
    }

    /// <summary>
    /// Gives the scene and container that the host treats as current, as two separate remote
    /// lookups.
    /// </summary>
    public abstract class Current : System.MarshalByRefObject
    {
        public abstract Scene Scene { get; }
        public abstract Container Container { get; }
    }

    public abstract class Alpha : Base
    {
        /// <summary>
        /// Alpha is a plain float, unlike the vector-valued aspects below.
        /// </summary>
        public abstract float Value { get; set; }
    }

    public abstract class Animation : Base
    {

    }


    /// <summary>
    /// Center, Position, Rotation and Scaling share one shape: a Vector3f Value and an Animation.
    /// Because Vector3f is a struct copied by value, a field cannot be edited in place through
    /// Value; read it, change the copy, then assign the whole Value back.
    /// </summary>
    public abstract class Center : Base
    {
        public abstract Vector3f Value { get; set; }
        public abstract Animation Animation { get; }
    }

    public abstract class ClipperTarget : Base
    {

    }

    public abstract class Container : Base
    {
        /// <summary>
        /// Names where Move or Copy places a container relative to its target, using the same four
        /// directions as the Next, Previous, Down and Up links.
        /// </summary>
        public enum TargetLocation {Next,Previous,Down,Up}

        public abstract bool Edited { get; set; }
        public abstract bool Active { get; set; }
        public abstract bool Show { get; set; }
        public abstract string Name { get; set; }

        /// <summary>
        /// These read-only links walk the container tree, and the Create methods add a container in
        /// the matching direction.
        /// </summary>
        public abstract Container Next { get; }
        public abstract Container Previous { get; }
        public abstract Container Up { get; }
        public abstract Container Down { get; }
        public abstract Container ForceUp { get; }
        public abstract Container ForceDown { get; }
        public abstract Container CreateNext();
        public abstract Container CreatePrevious();
        public abstract Container CreateDown();
        public abstract void DeleteFromTree();
        public abstract void DeleteChildrenFromTree();
        /// <summary>
        /// Move and the two-argument Copy take an explicit TargetLocation; the one-argument Copy
        /// overload takes only the target.
        /// </summary>
        public abstract void Move(Container target, TargetLocation where);
        public abstract void Copy(Container target, TargetLocation where);
        public abstract void Copy(Container target);

        /// <summary>
        /// Ten of the aspects below have a matching Active flag further down. Position, Rotation,
        /// Scaling, Center, Material, Texture, Projector and ProjectionTarget have none.
        /// </summary>
        public abstract Position Position { get; set; }
        public abstract Rotation Rotation { get; set; }
        public abstract Scaling Scaling { get; set; }
        public abstract Center Center { get; set; }
        public abstract Alpha Alpha { get; set; }
        public abstract Key Key { get; set; }
        public abstract Material Material { get; set; }
        public abstract Geometry Geometry { get; set; }
        public abstract Texture Texture { get; set; }
        public abstract Projector Projector { get; set; }
        public abstract ProjectionTarget ProjectionTarget { get; set; }
        public abstract Expert Expert { get; set; }
        public abstract Mask Mask { get; set; }
        public abstract MaskTarget MaskTarget { get; set; }
        public abstract ClipperTarget ClipperTarget { get; set; }
        public abstract WindowMask WindowMask { get; set; }
        public abstract GeoReference GeoReference { get; set; }
        public abstract ContainerFx ContainerFx { get; set; }

        public abstract bool AlphaActive { get; set; }
        public abstract bool KeyActive { get; set; }
        public abstract bool GeometryActive { get; set; }
        public abstract bool ExpertActive { get; set; }
        public abstract bool MaskActive { get; set; }
        public abstract bool MaskTargetActive { get; set; }
        public abstract bool ClipperTargetActive { get; set; }
        public abstract bool WindowMaskActive { get; set; }
        public abstract bool GeoReferenceActive { get; set; }
        public abstract bool ContainerFxActive { get; set; }

        /// <summary>
        /// The Absolute vectors are read-only copies. Transformation can be set, but its inverse
        /// can only be read.
        /// </summary>
        public abstract Vector3f AbsolutePosition { get; }
        public abstract Vector3f AbsoluteRotation { get; }
        public abstract Vector3f AbsoluteScaling { get; }
        /// <summary>
        /// Matrix4x4 is a serializable class, not a proxy, so a returned matrix is a copy and edits
        /// to it take effect only when it is assigned back.
        /// </summary>
        public abstract Matrix4x4 Transformation { get; set; }
        public abstract Matrix4x4 TransformationInverse { get; }
        public abstract IEnumerable<Function> Functions { get; }
        public abstract GeoReference GetClosestGeoReference(bool searchTree);

        /// <summary>
        /// Textures can also be addressed by integer id, alongside the single Texture property.
        /// </summary>
        public abstract void SetTexture(int id, Texture texture);
        public abstract Texture GetTexture(int id);

        /// <summary>
        /// Functions are looked up, created and deleted by name. Either DeleteFunction overload
        /// reports its outcome as a bool.
        /// </summary>
        public abstract Function GetFunction(String name);
        public abstract Function CreateFunction(String name);
        public abstract bool DeleteFunction(String name);
        public abstract bool DeleteFunction(Function func);

        public abstract bool Open { get; }
    }

    public abstract class ContainerFx : Base
    {
    }

    /// <summary>
    /// Directory and File expose only names and paths. Their contents are reached through the Open
    /// calls on the entry interface.
    /// </summary>
    public abstract class Directory : System.MarshalByRefObject
    {
        public abstract string Name { get; }
        public abstract string Path { get; }

        public abstract IEnumerable<Directory> Directories { get; }
        public abstract IEnumerable<File> Files { get; }
    }

    public abstract class Expert : Base
    {
    }

    public abstract class File : System.MarshalByRefObject
    {
        public abstract string Name { get; }
        public abstract string Path { get; }
    }

    public abstract class Font : Base, IDisposable
    {
        public abstract string Location { get; }

        /// <summary>
        /// Takes a single char, so one call tests one UTF-16 code unit.
        /// </summary>
        public abstract bool HasCharacter(char c);

        public abstract void Close();

        /// <summary>
        /// Forwards to Close, so disposing and closing release the same resources.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Parameters can be read and written two ways: through a PluginParameter holder, or by name
    /// with a plain object. The Set methods and the PluginParameter Get overload return a bool.
    /// </summary>
    public abstract class Function : Base
    {
        public abstract string Type { get; }
        public abstract IEnumerable<string> ParameterNames { get; }
        public abstract bool Get(PluginParameter param);
        public abstract bool Set(PluginParameter param);
        public abstract object Get(string param);
        public abstract bool Set(string param, object value);
    }

    public abstract class Geometry : Base
    {
    }

    public abstract class GeoReference : Base
    {
    }

    public abstract class Image : Base, IDisposable
    {
        /// <summary>
        /// Size is a Vector2i, so it is copied across the boundary on each read.
        /// </summary>
        public abstract Vector2i Size { get; }
        public abstract string Location { get; }

        public abstract void Close();

        public void Dispose()
        {
            Close();
        }
    }

    public abstract class Key : Base
    {
    }

    public abstract class Material : Base
    {
    }

    public abstract class Mask : Base
    {
    }

    public abstract class MaskTarget : Base
    {
    }

    /// <summary>
    /// Marked [Serializable] so instances can cross the remoting boundary by value instead of as
    /// proxies.
    /// </summary>
    [Serializable()]
    public struct Vector2i
    {
        public int X;
        public int Y;
    }

    [Serializable()]
    public struct Vector3f
    {
        public float X;
        public float Y;
        public float Z;
    }

    [Serializable()]
    public class Matrix4x4
    {

    }

    public abstract class PluginParameter : System.MarshalByRefObject
    {
        /// <summary>
        /// Value is typed as object, so the caller must cast it to the type the parameter holds.
        /// </summary>
        public abstract object Value { get; set; }
    }

    public abstract class Position : Base
    {
        public abstract Vector3f Value { get; set; }
        public abstract Animation Animation { get; }
    }

    public abstract class ProjectionTarget : Base
    {

    }

    public abstract class Projector : Base
    {
    }

    public abstract class Rotation : Base
    {
        public abstract Vector3f Value { get; set; }
        public abstract Animation Animation { get; }
    }

    public abstract class Scaling : Base
    {
        public abstract Vector3f Value { get; set; }
        public abstract Animation Animation { get; }
    }

    public abstract class Scene : Base
    {
        /// <summary>
        /// These enums are the value sets for the per-video and alpha-clear settings below.
        /// </summary>
        public enum VideoFormat { Rgb,Rgba}
        public enum VideoDownload {Progressive,Interlaced}
        public enum AlphaClearValues {Virtual,Fullscreen,Overlay}

        public abstract string Name { get; }
        public abstract Container Root { get; }
        public abstract Stage Stage { get; }

        public abstract Material BackgroundColor { get; set; }
        public abstract Texture BackgroundImage { get; set; }
        public abstract bool BackgroundImageActive { get; set; }
        public abstract AlphaClearValues AlphaClearValue { get; set; }

        /// <summary>
        /// Alpha is write-only here; the class declares no way to read it back.
        /// </summary>
        public abstract float Alpha { set; }

        /// <summary>
        /// Video format and download mode are set per integer video index through separate get and
        /// set calls.
        /// </summary>
        public abstract VideoFormat GetVideoFormat(int video);
        public abstract void SetVideoFormat(int video, VideoFormat format);

        public abstract VideoDownload GetVideoDownload(int video);
        public abstract void SetVideoDownload(int video, VideoDownload download);

        public abstract int CurrentCamera { get; set; }

        public abstract IEnumerable<Function> Functions { get; }
        public abstract Function GetFunction(String name);
        public abstract Function CreateFunction(String name);
        public abstract bool DeleteFunction(String name);
        public abstract bool DeleteFunction(Function func);
    }

    /// <summary>
    /// Stage, Texture and WindowMask add no members, so they expose only Base's Id and Valid and
    /// serve as typed objects handed between Scene and Container.
    /// </summary>
    public abstract class Stage : Base
    {
    }

    public abstract class Texture : Base
    {
    }

    public abstract class WindowMask : Base
    {
    }
}
