using ISceneExport;

/// <summary>
///     The plug-in's native object: the data the engine keeps for the plug-in on a scene.
/// </summary>
public struct CPathRename
{
	/// <summary>
	///     Id of the scene the plug-in is on.
	/// </summary>
	public int Scene;
}

internal partial class Module1
{
	/// <summary>
	///     The engine that loaded the plug-in.
	/// </summary>
	internal static IEngine Engine;

	/// <summary>
	///     Removes the files attached to the plug-in's scene.
	/// </summary>
	internal static unsafe void CPathRename_Reset(CPathRename* t)
	{
		Engine.SceneRemoveAllFiles(t->Scene);
	}

	/// <summary>
	///     Value of a plugin's parameter; a container parameter gives that container of the scene.
	///     Null if there is no such plugin.
	/// </summary>
	internal static object FunctionGetValue(IScene scene, int function, string paramName)
	{
		string type;
		if (function == 0)
			return null;
		object value = Engine.FunctionGetParameter(function, paramName, out type);
		if (type != "container")
			return value;
		return (int)value == 0 ? null : new Container(scene, (int)value);
	}
}
