/*
 * Declares native entry points for a scene and plugin host API, C runtime string and memory
 * routines and a few GL calls, and wraps them in small helpers: constructors that run
 * BaseConstruct in place, accessors that read PLUGIN_PARAMETER fields at fixed byte offsets, and
 * seconds-to-frames conversions at 30 frames per second. Each plugin callback that receives a data
 * pointer treats it as a CPathRename and forwards the call only when the byte at offset 541 is
 * nonzero. The remaining code manages module lifetime: Initialize increments the counter eh and
 * then calls hp, while Cleanup and OnDomainUnload decrement it, run the app-exit callback and call
 * hs once it reaches zero. Before each risky step, a failure message is stored through a GCHandle
 * kept in the first int of a LanguageSupport, so a thrown load exception names the stage that
 * failed. A global lock is counted through lockCount and released through ih when the count drops
 * back to zero.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

[assembly: AssemblyVersion("0.0.0.0")]

internal partial class Module1
{
	/// <summary>
	/// Each static below is marked FixedAddressValueType, so its address stays fixed for the life
	/// of the app domain and native code can hold a pointer to it. This one is set to 1 by
	/// OnDomainUnload through Interlocked.Exchange, so the unload work runs at most once until
	/// ResetUnloadStarted clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int unloadStarted;

	/// <summary>
	/// Progress marker that ResetVtablesState returns to Uninitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress.State vtablesState;

	[FixedAddressValueType]
	internal static bool defaultDomainFlag;

	[FixedAddressValueType]
	internal static b.Progress.State nativeState;

	/// <summary>
	/// OnDomainUnload does nothing while this is zero; ResetModuleInitialized sets it back to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleInitialized;

	/// <summary>
	/// Progress marker that ResetPerProcessState returns to Uninitialized; perAppDomainState below
	/// is handled the same way by ResetPerAppDomainState.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress.State perProcessState;

	[FixedAddressValueType]
	internal static b.Progress.State perAppDomainState;

	/// <summary>
	/// Set to 32 by _initatexit_app_domain together with a 128-byte block, which is 32 slots of 4
	/// bytes each.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, stored in the form returned by _encode_pointer rather
	/// than as a raw address.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Starts equal to the begin pointer, which marks the list as empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// When non-null, GetLockHandle turns this value back into a GCHandle.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;

	/// <summary>
	/// Nesting depth of the global lock: AcquireGlobalLock raises it and ReleaseGlobalLock lowers
	/// it, calling ih when it falls to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockCount;

	/// <summary>
	/// Host calls marked MethodImplOptions.Unmanaged run as native code, and PreserveSig passes
	/// their return values back unchanged; many return an int status and write their results
	/// through the pointer arguments.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FunctionGetName(FUNCTION* p0, sbyte** p1);

	/// <summary>
	/// C runtime routines declared with DllImport use the cdecl convention, in which the caller
	/// removes the arguments from the stack.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe double atof(sbyte* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureGetPropertyA(TEXTURE* p0, int* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureGetPropertyB(TEXTURE* p0, int* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureGetImage(TEXTURE* p0, IMAGE* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureSetOptimize(TEXTURE* p0, TEXTURE.optimize p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureSetCompression(TEXTURE* p0, TEXTURE.compression p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TextureGetCompression(TEXTURE* p0, TEXTURE.compression* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int* BaseGetData(BASE* p0);

	/// <summary>
	/// Every XConstruct helper further down funnels through this call, casting its own type to
	/// BASE.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe BASE* BaseConstruct(BASE* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int BaseIsValid(BASE* p0);

	/// <summary>
	/// Overloaded at the later declaration that takes an int instead of a second CONTAINER.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ContainerAssign(CONTAINER* p0, CONTAINER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetInt(CONTAINER* p0, int* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetName(CONTAINER* p0, sbyte** p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerQuery1(CONTAINER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerQuery2(CONTAINER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerQuery3(CONTAINER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetTexture(CONTAINER* p0, TEXTURE* p1);

	/// <summary>
	/// The int argument selects which function of the container is written to the FUNCTION pointer.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetFunction(CONTAINER* p0, FUNCTION* p1, int p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetDirector(CONTAINER* p0, DIRECTOR* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DirectorGetName(DIRECTOR* p0, sbyte** p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int atoi(sbyte* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ImageGetName(IMAGE* p0, sbyte** p1);

	/// <summary>
	/// Writes two int results through its two out pointers.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ImageGetSize(IMAGE* p0, int* p1, int* p2);

	/// <summary>
	/// Reached through the strchr wrapper, which ToBackslashPath relies on to return null once no
	/// match remains.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* NativeStrchr(sbyte* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* NativeStrstr(sbyte* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ConvertString(sbyte* p0, sbyte** p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint strlen(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int strncmp(sbyte* p0, sbyte* p1, uint p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evRegisterPushButton(sbyte* p0, sbyte* p1, int p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe PLUGIN_PARAMETER* PluginParameterConstruct(PLUGIN_PARAMETER* p0, sbyte* p1, sbyte* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void PluginParameterDestruct(PLUGIN_PARAMETER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int PluginParameterQuery(PLUGIN_PARAMETER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void PluginParameterSetValue(PLUGIN_PARAMETER* p0, sbyte* p1);

	/// <summary>
	/// The bool overload is marshalled as UnmanagedType.U1, so the native side receives a single
	/// byte.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void PluginParameterSetValue(PLUGIN_PARAMETER* p0, [MarshalAs(UnmanagedType.U1)] bool p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void PluginParameterSetValue(PLUGIN_PARAMETER* p0, float p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void PluginParameterSetValue(PLUGIN_PARAMETER* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* strcat(sbyte* p0, sbyte* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void evRegisterTotalSize(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FunctionGetParameter(FUNCTION* p0, PLUGIN_PARAMETER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FunctionSetParameter(FUNCTION* p0, PLUGIN_PARAMETER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FunctionGetData(FUNCTION* p0, void** p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int atol(sbyte* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void SceneRefresh(SCENE* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SceneGetFunction(SCENE* p0, FUNCTION* p1, sbyte* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SceneGetRootContainer(SCENE* p0, CONTAINER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SceneGetName(SCENE* p0, sbyte** p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SceneGetStage(SCENE* p0, STAGE* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void evRegisterPluginType(int p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int stricmp(sbyte* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int StageFindDirector(STAGE* p0, sbyte* p1, DIRECTOR* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int StageGetDirector(STAGE* p0, DIRECTOR* p1, int p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ContainerAssign(CONTAINER* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerQuery4(CONTAINER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerQuery5(CONTAINER* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetGeometry(CONTAINER* p0, GEOMETRY* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetFunctionByName(CONTAINER* p0, FUNCTION* p1, sbyte* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetVector(CONTAINER* p0, float* p1, float* p2, float* p3);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetPair(CONTAINER* p0, float* p1, float* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ContainerGetShader(CONTAINER* p0, SHADER* p1, sbyte* p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GeometryGetParameter(GEOMETRY* p0, PLUGIN_PARAMETER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GeometrySetParameter(GEOMETRY* p0, PLUGIN_PARAMETER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GeometryGetName(GEOMETRY* p0, sbyte** p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void galvavikGL_glPixelStorei(uint p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ShaderGetParameter(SHADER* p0, PLUGIN_PARAMETER* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ShaderSetParameter(SHADER* p0, PLUGIN_PARAMETER* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evRegisterInfoText(sbyte* p0, sbyte* p1);

	/// <summary>
	/// Arguments follow the usual glReadPixels order: x, y, width, height, format, type and
	/// destination buffer.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void galvavikGL_glReadPixels(int p0, int p1, int p2, int p3, uint p4, uint p5, void* p6);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void galvavikGL_glReadBuffer(uint p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* strcpy(sbyte* p0, sbyte* p1);

	/// <summary>
	/// The bool is marshalled as one byte, the same as the PluginParameterSetValue bool overload.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int SetBoolOption([MarshalAs(UnmanagedType.U1)] bool p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetBoolOption(bool* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* itoa(int p0, sbyte* p1, int p2);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evRegisterPlugin(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evRegisterPluginFolder(sbyte* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void QueryIntPair(int* p0, int* p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void galvavikGL_glFinish();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void free(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evSendGuiParameterShow(sbyte* p0, int p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void evRegisterParameterString(sbyte* p0, sbyte* p1, sbyte* p2, int p3, int p4, sbyte* p5);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	/// <summary>
	/// Unlike the C runtime imports, this one uses StdCall, the convention of Win32 API functions.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.StdCall, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	/// <summary>
	/// Initialize calls this overload with the stored failure message and the caught exception, or
	/// with null when the thrown object was not an Exception.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0, System.Exception p1);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ReportModuleFailure();

	/// <summary>
	/// Cleanup uses this to report both the load failure and any exception raised while undoing it.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(System.Exception p0, System.Exception p1);

	/// <summary>
	/// RegisterUnloadEvents passes OnDomainUnload here.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterModuleUninitializer(EventHandler p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// _initatexit_m and _initatexit_app_domain store their exit-list start in the form this
	/// returns.
	/// </summary>
	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _encode_pointer(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _decode_pointer(void* p0);

	[DllImport("", CallingConvention = CallingConvention.Cdecl, EntryPoint = "", SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _encoded_null();

	/// <summary>
	/// Returns a pointer to the first match of _Ch in _Str, or null when there is none;
	/// ToBackslashPath depends on that null to end its loop.
	/// </summary>
	internal static unsafe sbyte* strchr(sbyte* _Str, int _Ch)
	{
		sbyte* num = NativeStrchr(_Str, _Ch);
		return num;
	}

	internal static unsafe sbyte* strstr(sbyte* _Str, sbyte* _SubStr)
	{
		sbyte* num = NativeStrstr((sbyte*)_Str, (sbyte*)_SubStr);
		return num;
	}

	/// <summary>
	/// Runs BaseConstruct on memory the caller owns and returns the same pointer, so the result can
	/// be passed straight on; the other XConstruct helpers follow the same pattern.
	/// </summary>
	internal static unsafe IMAGE* ImageConstruct(IMAGE* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	internal static unsafe TEXTURE* TextureConstruct(TEXTURE* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	internal static unsafe CONTAINER* ContainerConstruct(CONTAINER* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	internal static unsafe FUNCTION* FunctionConstruct(FUNCTION* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	/// <summary>
	/// Converts seconds to frames at 30 per second, rounding half up by adding 0.5 before the
	/// truncating cast: 1.25 s gives 37.5 + 0.5 = 38, while 1.24 s gives 37.2 + 0.5 = 37.7, which
	/// truncates to 37.
	/// </summary>
	internal static uint SecondsToFramesRounded(double seconds)
	{
		uint num = (uint)(seconds * 30.0 + 0.5);
		return num;
	}

	/// <summary>
	/// Truncates instead of rounding: 1.25 s gives 37.5, which becomes 37, one frame fewer than
	/// SecondsToFramesRounded.
	/// </summary>
	internal static uint SecondsToFrames(double seconds)
	{
		uint num = (uint)(seconds * 30.0);
		return num;
	}

	internal static unsafe DIRECTOR* DirectorConstruct(DIRECTOR* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	/// <summary>
	/// The type code is the first int of the parameter block.
	/// </summary>
	internal static unsafe int GetParameterType(PLUGIN_PARAMETER* t)
	{
		int num = *(int*)t;
		return num;
	}

	/// <summary>
	/// Reads the int stored 12 bytes into the parameter block.
	/// </summary>
	internal static unsafe int GetParameterIndex(PLUGIN_PARAMETER* t)
	{
		int num = *(int*)((byte*)t + 12);
		return num;
	}

	/// <summary>
	/// The float, int, bool and string accessors all read the same slot at byte offset 36, so
	/// reading it with the wrong accessor reinterprets the same bytes as another type.
	/// </summary>
	internal static unsafe float GetParameterFloat(PLUGIN_PARAMETER* t)
	{
		float num = *(float*)((byte*)t + 36);
		return num;
	}

	internal static unsafe int GetParameterInt(PLUGIN_PARAMETER* t)
	{
		int num = *(int*)((byte*)t + 36);
		return num;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetParameterBool(PLUGIN_PARAMETER* t)
	{
		// Only the first byte of the slot is tested; any nonzero value counts as true.
		bool num = ((*(sbyte*)((byte*)t + 36) != 0) ? true : false);
		return num;
	}

	internal static unsafe sbyte* GetParameterString(PLUGIN_PARAMETER* t)
	{
		// The slot is read as a 32-bit int and that number is used as the string's address.
		sbyte* num = (sbyte*)*(int*)((byte*)t + 36);
		return num;
	}

	/// <summary>
	/// Same 30-frames-per-second rounding as SecondsToFramesRounded, so 1.25 s again gives 38.
	/// </summary>
	internal static uint SecondsToFramesRounded2(double seconds)
	{
		uint num = (uint)(seconds * 30.0 + 0.5);
		return num;
	}

	internal static uint SecondsToFrames2(double seconds)
	{
		uint num = (uint)(seconds * 30.0);
		return num;
	}

	internal static unsafe STAGE* StageConstruct(STAGE* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	internal static unsafe SCENE* SceneConstruct(SCENE* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	/// <summary>
	/// Does nothing beyond calling fm.
	/// </summary>
	internal static void PLUGIN_INIT()
	{
		fm();
	}

	/// <summary>
	/// The byte at offset 541 gates every callback that takes the plugin's data; while it is zero,
	/// fr is not called.
	/// </summary>
	internal static unsafe void PLUGIN_CLEANUP_FUNCTION(void* pData)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			fr(t);
		}
	}

	/// <summary>
	/// The same gate applies here; ExecutePerField then checks a second flag at offset 540.
	/// </summary>
	internal static unsafe void PLUGIN_EXEC_PER_FIELD(void* pData)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			ExecutePerField(t);
		}
	}

	/// <summary>
	/// The action ID passed in by the host goes to fu unchanged.
	/// </summary>
	internal static unsafe void PLUGIN_EXEC_ACTION(void* pData, int nID)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			fu(t, nID);
		}
	}

	/// <summary>
	/// Forwards the changed variable ID to OnParameterChanged only while the gate byte is set.
	/// </summary>
	internal static unsafe void PLUGIN_CHANGED_CALLBACK(void* pData, int iVarID)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			OnParameterChanged(t, iVarID);
		}
	}

	internal static unsafe void PLUGIN_GUI_STATUS(void* pData)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			fw(t);
		}
	}

	internal static unsafe void PLUGIN_SAVE(void* pData)
	{
		CPathRename* t = (CPathRename*)pData;
		if (*((byte*)t + 541) != 0)
		{
			Save(t);
		}
	}

	/// <summary>
	/// Replaces every '/' (47) with '\' (92) in place and returns the same buffer. Each pass
	/// searches again from the start of the string, so "a/b/c" takes three strchr calls and ends up
	/// as "a\b\c".
	/// </summary>
	internal static unsafe sbyte* ToBackslashPath(sbyte* path)
	{
		sbyte* num = strchr(path, 47);
		while (num != null)
		{
			*num = 92;
			num = strchr(path, 47);
		}
		return path;
	}

	internal static unsafe void ProcessFile(CPathRename* t, sbyte* file)
	{
	}

	internal static unsafe void ProcessFileAlternate(CPathRename* t, sbyte* file)
	{
	}

	internal static unsafe void Prepare(CPathRename* t)
	{
	}

	internal static unsafe void Save(CPathRename* t)
	{
	}

	/// <summary>
	/// When reached through PLUGIN_EXEC_PER_FIELD, bytes 541 and 540 must both be nonzero; the
	/// result is the same call that PLUGIN_EXEC_ACTION makes for action ID 1.
	/// </summary>
	internal static unsafe void ExecutePerField(CPathRename* t)
	{
		if (*((byte*)t + 540) != 0)
		{
			fu(t, 1);
		}
	}

	internal static unsafe void OnParameterChanged(CPathRename* t, int iVarID)
	{
	}

	internal static unsafe GEOMETRY* GeometryConstruct(GEOMETRY* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	internal static unsafe SHADER* ShaderConstruct(SHADER* t)
	{
		BaseConstruct((BASE*)t);
		return t;
	}

	/// <summary>
	/// Converts the managed string to ANSI in unmanaged memory, copies at most length - 1 bytes and
	/// then writes a terminator into the last slot, so the result is terminated even when it is cut
	/// short. For example, length 4 with "hello" yields "hel". length must be at least 1. The
	/// temporary ANSI copy is freed before returning.
	/// </summary>
	internal static unsafe sbyte* CopyToBuffer(sbyte* buffer, int length, string @string)
	{
		IntPtr nativeString = Marshal.StringToHGlobalAnsi(@string);
		strncpy(buffer, (sbyte*)((void*)nativeString), (uint)(length - 1));
		buffer[length - 1] = 0;
		Marshal.FreeHGlobal(nativeString);
		return buffer;
	}

	/// <summary>
	/// Stores a new GCHandle with no target in the first int of the af block; SetExporter later
	/// gives it a target, and FreeExporterHandle releases it.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe af* AllocExporterHandle(af* t)
	{
		*(int*)t = (int)(IntPtr)GCHandle.Alloc(null);
		return t;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeExporterHandle(af* t)
	{
		((GCHandle)new IntPtr(*(int*)t)).Free();
		*(int*)t = 0;
	}

	/// <summary>
	/// Reuses the handle made by AllocExporterHandle and only changes its target, so
	/// AllocExporterHandle must have run first.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe af* SetExporter(af* x, I2SceneExporter t)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)x);
		handle.Target = t;
		return x;
	}

	/// <summary>
	/// Casts the handle's target back to I2SceneExporter; this is null if SetExporter was never
	/// called.
	/// </summary>
	internal static unsafe I2SceneExporter GetExporter(af* t)
	{
		I2SceneExporter result = (I2SceneExporter)((GCHandle)new IntPtr(*(int*)t)).Target;
		return result;
	}

	/// <summary>
	/// When both pointers are the same address, nothing is done.
	/// </summary>
	internal static unsafe void SwapBytes(byte* _Left, byte* _Right)
	{
		if (_Left != _Right)
		{
			byte b = *_Left;
			*_Left = *_Right;
			*_Right = b;
		}
	}

	/// <summary>
	/// Same rounding as SecondsToFramesRounded: 1.25 s gives 38 frames.
	/// </summary>
	internal static uint SecondsToFramesRounded3(double seconds)
	{
		uint num = (uint)(seconds * 30.0 + 0.5);
		return num;
	}

	/// <summary>
	/// Same truncation as SecondsToFrames: 1.25 s gives 37 frames.
	/// </summary>
	internal static uint SecondsToFrames3(double seconds)
	{
		uint num = (uint)(seconds * 30.0);
		return num;
	}

	internal static uint SecondsToFramesRounded4(double seconds)
	{
		uint num = (uint)(seconds * 30.0 + 0.5);
		return num;
	}

	internal static uint SecondsToFrames4(double seconds)
	{
		uint num = (uint)(seconds * 30.0);
		return num;
	}

	/// <summary>
	/// Returns true when __native_dllmain_reason is uint.MaxValue, or when __native_vcclrit_reason
	/// is anything other than uint.MaxValue. Otherwise it returns false only when the dllmain
	/// reason is 1 or 0. For example, a dllmain reason of 2 with the vcclrit reason at MaxValue
	/// gives true, while a dllmain reason of 1 gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		int num;
		if (__native_dllmain_reason == uint.MaxValue)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		if ((byte)num == 0)
		{
			return true;
		}
		int num2;
		if (__native_vcclrit_reason == uint.MaxValue)
		{
			num2 = 0;
		}
		else
		{
			num2 = 1;
		}
		if ((byte)num2 != 0)
		{
			return true;
		}
		int num3;
		if ((byte)((__native_dllmain_reason == 1) ? 1 : 0) == 0 && (byte)((__native_dllmain_reason == 0) ? 1 : 0) == 0)
		{
			num3 = 1;
		}
		else
		{
			num3 = 0;
		}
		return (byte)num3 != 0;
	}

	/// <summary>
	/// Keeps a boxed int alive and returns 0; it has no other effect.
	/// </summary>
	internal static unsafe int NoOpCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True when gy() holds and ee is false, or when gz() holds, eg is false and the native startup
	/// state is still __uninitialized.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		int num;
		if ((gy() && !ee) || (gz() && !eg && __native_startup_state == __enative_startup_state.__uninitialized))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	/// <summary>
	/// The reset helpers below each put one lifetime field back to its starting value.
	/// </summary>
	internal static void ResetModuleInitialized()
	{
		moduleInitialized = 0;
	}

	internal static void ResetUnloadStarted()
	{
		unloadStarted = 0;
	}

	internal static void ResetDefaultDomainFlag()
	{
		defaultDomainFlag = false;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = b.Progress.State.Uninitialized;
	}

	internal static void ResetNativeState()
	{
		nativeState = b.Progress.State.Uninitialized;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = b.Progress.State.Uninitialized;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = b.Progress.State.Uninitialized;
	}

	/// <summary>
	/// The message is set before hb runs, so if hb throws, the reported load failure names the
	/// default appdomain stage.
	/// </summary>
	internal static unsafe void InitializeDefaultAppDomain(b.LanguageSupport* t)
	{
		SetMessage((ai*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		hb();
	}

	/// <summary>
	/// Uses the same set-message-then-act pattern for registering OnDomainUnload.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* t)
	{
		SetMessage((ai*)t, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(OnDomainUnload);
	}

	internal static void InvokeAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callback and clears ee and eg. When ek is set, it also runs _cexit and resets
	/// the native startup state to __uninitialized, so a later NeedsInitialization check can again
	/// see the module as needing setup. Returns 0.
	/// </summary>
	internal static unsafe int ProcessExitCallback(void* cookie)
	{
		_exit_callback();
		ee = false;
		if (ek)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			ek = false;
		}
		eg = false;
		return 0;
	}

	/// <summary>
	/// Interlocked.Exchange lets only the first caller, and only after moduleInitialized is set,
	/// run the teardown. The decrement result is captured before the app-exit callback runs, and hs
	/// is called only when this decrement brought eh to zero.
	/// </summary>
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnDomainUnload(object source, EventArgs arguments)
	{
		if (moduleInitialized != 0 && Interlocked.Exchange(ref unloadStarted, 1) == 0)
		{
			bool num = Interlocked.Decrement(ref eh) == 0;
			_app_exit_callback();
			if (num)
			{
				hs();
			}
		}
	}

	/// <summary>
	/// Undoes the increment made by Initialize when loading fails: it decrements eh, runs the
	/// app-exit callback and calls hs at zero. Any exception raised here is rethrown nested with
	/// the original load failure, and the second catch covers thrown objects that are not
	/// Exception.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Cleanup(b.LanguageSupport* t, Exception innerException)
	{
		try
		{
			bool num = Interlocked.Decrement(ref eh) == 0;
			InvokeAppExitCallback();
			if (num)
			{
				hs();
			}
		}
		catch (Exception ex)
		{
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// The increment of eh sits in the finally of an empty try under PrepareConstrainedRegions, so
	/// the increment and flag = true are not separated by an interruption. The flag then tells the
	/// catch blocks whether Cleanup must undo that increment. Whatever message is stored in t when
	/// a failure occurs becomes the text of the load exception.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Initialize(b.LanguageSupport* t)
	{
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetMessage((ai*)t, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref eh);
				flag = true;
			}
			hp(t);
			return;
		}
		catch (Exception ex)
		{
			if (flag)
			{
				Cleanup(t, ex);
			}
			ThrowModuleLoadException(GetMessage((ai*)t), ex);
			return;
		}
		catch
		{
			if (flag)
			{
				Cleanup(t, null);
			}
			ThrowModuleLoadException(GetMessage((ai*)t), (Exception)null);
			return;
		}
	}

	/// <summary>
	/// Gives the LanguageSupport its message handle; LanguageSupportDestruct must later free it.
	/// </summary>
	internal static unsafe b.LanguageSupport* LanguageSupportConstruct(b.LanguageSupport* t)
	{
		AllocMessageHandle((ai*)t);
		return t;
	}

	internal static unsafe void LanguageSupportDestruct(b.LanguageSupport* t)
	{
		FreeMessageHandle((ai*)t);
	}

	/// <summary>
	/// Stores a new GCHandle with no target in the first int of the block, the same layout the
	/// exporter handles use.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe ai* AllocMessageHandle(ai* t)
	{
		*(int*)t = (int)(IntPtr)GCHandle.Alloc(null);
		return t;
	}

	[DebuggerStepThrough]
	internal static unsafe void FreeMessageHandle(ai* t)
	{
		((GCHandle)new IntPtr(*(int*)t)).Free();
		*(int*)t = 0;
	}

	/// <summary>
	/// Changes the target of the existing handle rather than allocating a new one, so
	/// AllocMessageHandle must have run first.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe ai* SetMessage(ai* x, string t)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)x);
		handle.Target = t;
		return x;
	}

	/// <summary>
	/// Returns the last string set with SetMessage, or null if none was set.
	/// </summary>
	internal static unsafe string GetMessage(ai* t)
	{
		return (string)((GCHandle)new IntPtr(*(int*)t)).Target;
	}

	/// <summary>
	/// Returns the stored handle boxed as a GCHandle, or null while lockHandle is null.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe ValueType GetLockHandle()
	{
		if (lockHandle != null)
		{
			IntPtr ptr = new IntPtr(lockHandle);
			return (ValueType)GCHandle.FromIntPtr(ptr);
		}
		return null;
	}

	/// <summary>
	/// Reports whether ig() returns a non-null value.
	/// </summary>
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockAllocated()
	{
		int num;
		if (ig() == null)
		{
			num = 0;
		}
		else
		{
			num = 1;
		}
		return (byte)num != 0;
	}

	/// <summary>
	/// When the lock is not yet allocated, clears lockHandle, passes a new object to ie and resets
	/// the count to 0. The increment that follows leaves the count at 1 after the first call.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe void AcquireGlobalLock()
	{
		if (!IsLockAllocated())
		{
			object value = new object();
			lockHandle = null;
			ie(value);
			lockCount = 0;
		}
		lockCount++;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AllocateGlobalLock()
	{
		AcquireGlobalLock();
		return IsLockAllocated();
	}

	/// <summary>
	/// Calls ih only when the count reaches zero: after two acquires, the second release is the one
	/// that calls ih.
	/// </summary>
	[DebuggerStepThrough]
	internal static void ReleaseGlobalLock()
	{
		int num = lockCount - 1;
		lockCount = num;
		if (num == 0)
		{
			ih();
		}
	}

	/// <summary>
	/// Allocates 128 bytes, enough for 32 four-byte entries, and stores the encoded start in both
	/// ep and eq, which makes the list empty, with eo set to 32. Returns 1 when the lock was
	/// allocated and 0 otherwise.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		if (AllocateGlobalLock() == flag)
		{
			IntPtr ptr = Marshal.AllocHGlobal(128);
			ep = (delegate*<void>*)_encode_pointer(ptr.ToPointer());
			eq = ep;
			eo = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Performs the same 128-byte, 32-entry setup as _initatexit_m, but for the app-domain exit
	/// list fields.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		int num = ((AllocateGlobalLock() == true) ? 1 : 0);
		if (num != 0)
		{
			IntPtr ptr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(ptr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static System.ModuleHandle GetThisModuleHandle()
	{
		// The handle of the module that defines b.ThisModule, which is used to resolve method
		// tokens.
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// Treats the pointer's numeric value as a metadata method token, resolves it in this module
	/// and returns that method's native entry point as a function pointer.
	/// </summary>
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken).GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
