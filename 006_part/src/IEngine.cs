using ISceneExport;

/// <summary>
///     The engine's calls through which the plug-in reads the engine's scene objects, named as the
///     engine's native imports that Module1.cs declares over object handles (ContainerGetName(CONTAINER*,
///     ...), SceneGetRootContainer, FunctionGetParameter, ...); here an object is its id, 0 being none.
///     The engine, which loads the plug-in, implements them and hands them to I2SceneExporter.
/// </summary>
public interface IEngine
{
	bool BaseIsValid(int id);

	string SceneGetName(int scene);
	int SceneGetRootContainer(int scene);
	int SceneGetStage(int scene);
	/// <summary>The scene's plugin of that name.</summary>
	int SceneGetFunction(int scene, string pluginName);
	/// <summary>Attaches a file to the scene; the engine keeps it with the scene.</summary>
	void SceneAddFile(int scene, string fileName);
	void SceneRemoveAllFiles(int scene);

	string ContainerGetName(int container);
	int ContainerGetParent(int container);
	int ContainerGetFirstChild(int container);
	int ContainerGetNextSibling(int container);
	bool ContainerGetVisible(int container);
	int ContainerGetTexture(int container);
	int ContainerGetGeometry(int container);
	int ContainerGetDirector(int container);
	/// <summary>The container's plugin of that name.</summary>
	int ContainerGetFunctionByName(int container, string pluginName);

	/// <summary>
	///     A plugin's parameter and its type ("int", "float", "bool", "string" or "container", whose value is
	///     the container's id); a parameter that was never set has its type's empty value.
	/// </summary>
	object FunctionGetParameter(int function, string paramName, out string type);
	bool FunctionSetParameter(int function, string paramName, object value);

	int TextureGetImage(int texture);
	string ImageGetName(int image);
	string ImageGetAlphaName(int image);
	string ImageGetBlendName(int image);
	string ImageGetDynamicScene(int image);
	void ImageGetSize(int image, out int width, out int height);

	/// <summary>The name of the geometry's plugin.</summary>
	string GeometryGetName(int geometry);
	/// <summary>The file of the geometry's object.</summary>
	string GeometryGetPath(int geometry);

	/// <summary>The stage's director at that index.</summary>
	int StageGetDirector(int stage, int index);
	int StageFindDirector(int stage, string name);
	string DirectorGetName(int director);
	uint DirectorGetStart(int director);
	uint DirectorGetDuration(int director);
	int DirectorGetEvent(int director, int index);
	int DirectorGetTrack(int director, int index);
	bool DirectorEventGetData(int directorEvent, out string name, out uint frame, out DirectorEventType type, out DirectorEventDirection direction, out uint duration);
	int TrackGetChannel(int track);
	/// <summary>
	///     The track's sound clips, read by DirectorSoundClipReader: per clip "id start end frame {file} {id} ".
	/// </summary>
	string TrackGetClips(int track);

	/// <summary>
	///     Runs an engine command, e.g. "-1 scene*TREE*#12*IMAGE SET IMAGE*folder/name".
	/// </summary>
	bool SendCmd(string cmd);
}
