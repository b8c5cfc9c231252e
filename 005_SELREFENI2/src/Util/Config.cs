/*
 * Holds one process-wide set of settings in static fields that start with built-in defaults:
 * folder paths, service endpoints, renderer, logging, text-to-speech, data pump and platform
 * options. LoadConfigFile reads an XML document and overwrites only the settings whose elements or
 * attributes are present. While doing so it registers log handlers, can enable asynchronous
 * logging, and rebuilds the multicast list. LoadMachineProductConfigFile fills a key/value
 * dictionary once; LoadOcmOn8ConfigFile reads that dictionary and may append an entry to the
 * multicast list, so it has to run after LoadConfigFile, which creates and replaces that list.
 * Most folder properties are recomputed on each read from rootPath unless set explicitly, so
 * changing RootPath moves every path that was not overridden, and nothing here synchronizes access
 * to this shared static state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Reflection;
using SELREFEN.Util.Logging;
using SELREFEN.Util.Configuration;
using SELREFEN.I2.MsgEncode.ProcessingSteps;
using SELREFEN.Tsii;

namespace SELREFEN.I2.Util
{
  using SELREFEN.Util.Configuration.Logging;

  public static class Config
  {
    /// <summary>
    /// Describes one service process: a display name, plus an optional endpoint name and port from
    /// which the two URI properties are built. The fields are public and writable, so a caller can
    /// change an entry that is shared through the static apps array.
    /// </summary>
    public sealed class Application
    {
      public string Name;
      public string RemotingName;
      public int RemotingPort;

      public Application(string name)
        : this(name, null, 0)
      {
      }
      public Application(string name, string remotingName, int remotingPort)
      {
        Name = name;
        RemotingName = remotingName;
        RemotingPort = remotingPort;
      }

      public string RemotingUri
      {
        get { return string.Format("net.tcp://localhost:{0}/{1}/", RemotingPort, RemotingName); }
      }
      public string RemotingUriHTTP
      {
        get { return string.Format("http://localhost:{0}/{1}/", RemotingPort, RemotingName); }
      }
    }
    /// <summary>
    /// Set only by LoadOcmOn8ConfigFile; stays false unless the machine-product dictionary both
    /// says "true" and supplies a multicast address.
    /// </summary>
    private static bool ocmOn8Enabled = false;
    /// <summary>
    /// Filled by LoadMachineProductConfigFile from ConfigItem key/value attributes and read through
    /// GetMachineProductConfigValueByKey; a later item with the same key overwrites an earlier one.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> machineProductConfigDictionary =
                          new System.Collections.Generic.Dictionary<string, string>();
    /// <summary>
    /// Set to true only after a file has been parsed, so a missing file leaves it false and the
    /// next call tries again.
    /// </summary>
    private static bool machineProductConfigLoaded = false;

    /// <summary>
    /// Base of most derived folders, which are joined to it with Path.Combine. With this trailing
    /// slash DataRoot becomes "c:/Program Files/SELREFEN/i2/Data". Changing it through RootPath
    /// moves every derived folder whose own field is still null.
    /// </summary>
    private static string rootPath = "c:/Program Files/SELREFEN/i2/";
    /// <summary>
    /// Each of these per-folder fields overrides one derived default when non-null; while null, the
    /// matching getter recomputes its path from rootPath, or from another folder property, on every
    /// read.
    /// </summary>
    private static string systemRoot = null;
    /// <summary>
    /// Independent of rootPath: the Galvavik folder properties derive from this value alone.
    /// </summary>
    private static string galvavikRoot = "c:\\Program Files\\vizrt\\galvavik";
    private static string volatileRoot = null;
    private static string altVolatileRoot = null;
    private static string dataRoot = null;
    private static string mapsRoot = null;
    private static string cfgRoot = null;
    private static string logRoot = null;
    private static string backChannelRoot = null;
    private static string eventRoot = null;
    private static string managedRoot = null;
    private static string changesetRoot = null;
    private static string installRoot = null;
    private static string xmlSchemaRoot = null;

    private static int maxPlaylistIterations = 100;
    /// <summary>
    /// Captures the text between a '{' and the next '}' so ResolveConfigPath can look it up as a
    /// property name; the capture cannot contain '}'.
    /// </summary>
    private static Regex macroSubstitutionRegex = new Regex(@"\{([^\}]*)\}", RegexOptions.Compiled);

    /// <summary>
    /// Relative file names chosen by DefaultTextToSpeechBeep: the SD one when the platform has the
    /// I2JR bit, the HD one otherwise.
    /// </summary>
    private const string DEFAULT_TTS_BEEP_FILENAME_HD = @"domestic\crawlAudio\TTS_Beep.wav";
    private const string DEFAULT_TTS_BEEP_FILENAME_SD = @"domesticSD\crawlAudio\TTS_Beep.wav";

    /// <summary>
    /// Default endpoint; LoadConfigFile replaces it from an element named ProcessManagerUri, not
    /// ProcessMonitorUri.
    /// </summary>
    private static string processMonitorUri = "net.tcp://localhost:13123/II2Process/";
    private static string ibossAddress;
    /// <summary>
    /// Both start as I2HD. LoadConfigFile can set both from one element and then change only
    /// headendProvisionType from another, so they may differ; the PlatformIs properties and
    /// PipelineConfigFile read only platform.
    /// </summary>
    private static Config.HeadendProvisionEnum headendProvisionType = Config.HeadendProvisionEnum.I2HD;
    private static Config.HeadendProvisionEnum platform = Config.HeadendProvisionEnum.I2HD;

    private static string pipelineRoot = "c:\\Program Files\\SELREFEN\\I2JrPipeline";

    /// <summary>
    /// Null until LoadConfigFile runs; each run replaces it with a new list built from
    /// MsgIngester/Multicast elements, and LoadOcmOn8ConfigFile appends to whichever list is
    /// current.
    /// </summary>
    private static List<Multicast> multicastConfigs;
    /// <summary>
    /// Reassigned on every LoadConfigFile run to the MsgFeeder element, or to null when that
    /// element is absent.
    /// </summary>
    public static XmlNode MsgFeederNode;

    public static readonly string GALVAVIK_PREFIX = "[GALVAVIK_LOG]";
    #region publicly-available readonly variables
    public static readonly int DAL_MAX_CACHE_DIRTY_COUNT = 8;
    #endregion


    // STARDATA WEB REQUESTS DENIAL OF SERVICE PROTECTION
    private static bool webRequestDosProtect = true;
    /// <summary>
    /// Used unless a RemoteManagement/DosProtection element supplies requestLimit or delay. The
    /// protect flag above defaults to true but becomes false as soon as such an element exists
    /// without enabled="true".
    /// </summary>
    private static int webRequestDosRequestLimit = 15;
    private static int webRequestDosDelay = 60000;


    // RENDER CONTROLLER DEFAULTS
    private static int sceneLoadPreRoll = 8;
    /// <summary>
    /// Render controller defaults. LoadConfigFile overwrites each one only when its attribute is
    /// present and non-empty, and throws FormatException on a non-numeric or non-boolean value;
    /// units are left to the code that reads them.
    /// </summary>
    private static int sceneCloseDelay = 3;
    private static int sceneLoadTimeout = 60;
    private static int playlistLoadTimeout = 54000;
    private static int playlistCleanupDelay = 30;
    private static int renderEngineReconnectDelay = 3;
    private static int renderEngineMaxRetryCount = 40;
    private static int renderEngineResponseTimeout = 12;
    private static bool renderTsiiTimers = true;
    private static bool bypassGalvavikCrashHandler = false;
    private static int sceneAsyncOperationTimeout = 6;
    private static bool performanceMonitorEnabled = false;
    private static bool performanceLoggingEnabled = false;
    private static bool timeCodeDisplayEnabled = false;
    private static bool verboseLogEnabled = false;
    private static bool fileLogEnabled = false;
    private static bool renderPreviewEnabled = false;
    private static bool videoDongleEnabled = false;
    private static int renderPreviewWidth = 1920;
    private static int renderPreviewHeight = 1080;
    private static bool sdEnabled = false;

    /// <summary>
    /// Names of layers whose Layer element had updateAllowed true. LoadConfigFile appends to it and
    /// nothing here clears it, so loading the config twice repeats names; RenderLayerUpdateList
    /// hands out this live list.
    /// </summary>
    private static List<string> layerUpdateList = new List<string>();
    private static int timeDriftThreshhold = 200;

    /// <summary>
    /// Set alongside renderTsiiTimers from the tsiiBoardInstalled attribute. Until that attribute
    /// is read this is false while RenderTsiiTimers is true, so the two can disagree.
    /// </summary>
    public static bool UseTsiiBoard { get; set; }
    private static bool deleteStarBundleOnHookFailure = false;
    private static string bulletinCrawlLayer = "10";

    /// <summary>
    /// Text-to-speech settings from the TextToSpeechVoice element. A null textToSpeechBeep makes
    /// TextToSpeechBeep fall back to the platform default, and textToSpeechVoiceId stays
    /// Int32.MinValue unless an id attribute parses as an integer.
    /// </summary>
    private static string textToSpeechVoice = "";
    private static int textToSpeechRate = -2;
    private static int textToSpeechVolume = 100;
    private static string textToSpeechBeep = null;
    private static int textToSpeechVoiceId = Int32.MinValue;

    private static bool defaultMovieEnabled = false;
    /// <summary>
    /// Raw XML node handed to callers; LoadConfigFile reassigns it on each run, to null when
    /// DataPump/DefaultMovies is missing.
    /// </summary>
    private static XmlNode defaultMoviesNode = null;
    private static int abortPumpBlockSecs = 120;
    private static FilePlayerFmt defaultFileFormat = FilePlayerFmt.FilePlayerFmt_Unknown;
    private static FilePlayerEnc defaultFileEncoding = FilePlayerEnc.FilePlayerEnc_Unknown;
    private static int defaultProgram = 1;
    private static long defaultVideoPid = -1;
    private static long defaultAudioPid = -1;
    private static bool enableSmoothing = true;
    private static bool useGDI = true;
    private static bool saveBorders = false;
    private static int maxImageCuts = 4;
    private static XmlNode remoteRenderNode = null;

    public static readonly string PerfCtI2ClientCategory = "SELREFEN I2 Client";
    /// <summary>
    /// Holds a {0} placeholder, so unlike the other counter names it is a format string the caller
    /// fills in before use.
    /// </summary>
    public static readonly string PerfCtLastMsgIngesterPacketReceived = "ET Last {0} Packet Received";
    public static readonly string PerfCtLastPlaylistLoadReceived = "ET Last Playlist Load Received";
    public static readonly string PerfCtLastPlaylistRunReceived = "ET Last Playlist Run Received";
    public static readonly string PerfCtLastPlaylistBuildSuccessLDL = "ET Last Playlist Build Success LDL";
    public static readonly string PerfCtLastPlaylistBuildSuccessSidebar = "ET Last Playlist Build Success Sidebar";
    public static readonly string PerfCtLastPlaylistBuildSuccessLOT8 = "ET Last Playlist Build Success LOT8";
    public static readonly string PerfCtLastPlaylistBuildSuccessMisc = "ET Last Playlist Build Success Misc";
    public static readonly string PerfCtIRDEbNo = "IRD Ebno Count";
    public static readonly string PerfCtIRDSignalQuality = "IRD Signal Quality";

    /// <summary>
    /// The readonly modifier fixes these list references, not their contents: LoadConfigFile
    /// appends watch points and data types on every run and never clears them.
    /// </summary>
    public static readonly List<PerformanceCounterWatchPoint> PerformanceCounterWatchPointList =
      new List<PerformanceCounterWatchPoint>();
    public static readonly List<String> MsgFeederDataTypes = new List<string>();

    // I2Service specific config
    private static Application[] apps = new Application[]
    {
      new Application("I2Service", "I2Service", 12005),
        new Application("RenderController", "RenderController", 12001),
        new Application("Executioner", "ExecutionerWCFService", 8082),
        new Application("RemoteManagement"),
        new Application("MsgProcessor", "MsgProcessorWCFService", 5024),
        new Application("MsgIngester"),
        new Application("DataPump", "DataPumpWCFService", 7777),
        new Application("MsgFeeder", "MsgFeederWCFService", 8000)
    };
    /// <summary>
    /// Each named accessor returns a fixed index of the apps array, so entries must keep their
    /// order: I2Service 0, RenderController 1, Executioner 2, RemoteManagement 3, MsgProcessor 4,
    /// MsgIngester 5, DataPump 6, MsgFeeder 7. RemoteManagement and MsgIngester have no endpoint
    /// name or port.
    /// </summary>
    public static Application I2Service
    {
      get { return apps[0]; }
    }

    public static Application RenderController
    {
      get { return apps[1]; }
    }

    public static Application Executioner
    {
      get { return apps[2]; }
    }

    public static Application RemoteManagement
    {
      get { return apps[3]; }
    }

    public static Application MsgProcessor
    {
      get { return apps[4]; }
    }

    public static Application MsgIngester
    {
      get { return apps[5]; }
    }

    public static Application DataPump
    {
      get { return apps[6]; }
    }

    public static Application MsgFeeder
    {
      get { return apps[7]; }
    }

    /// <summary>
    /// Exposes the same array instance as the named accessors, so a change to an entry's fields is
    /// seen through both.
    /// </summary>
    public static IEnumerable<Application> Applications
    {
      get { return apps; }
    }

    /// <summary>
    /// Unlike the other folder setters this logs the raw value. LoadConfigFile sets it before
    /// anything else so that relative log handler folders are joined to the configured root.
    /// </summary>
    public static string RootPath
    {
      get { return rootPath; }
      set { rootPath = value; Log.Info("RootPath = {0}", value); }
    }

    /// <summary>
    /// Without its own override this resolves to rootPath plus "Volatile", the same folder as
    /// VolatileRoot's default, but it does not follow an overridden VolatileRoot. The setter logs
    /// the getter, so assigning null logs the recomputed fallback.
    /// </summary>
    public static string AltVolatileRoot
    {
      get { return altVolatileRoot ?? Path.Combine(rootPath, "Volatile"); }
      set { altVolatileRoot = value; Log.Info("AltVolatileRoot = {0}", AltVolatileRoot); }
    }

    public static string VolatileRoot
    {
      get { return volatileRoot ?? Path.Combine(rootPath, "Volatile"); }
      set { volatileRoot = value; Log.Info("VolatileRoot = {0}", VolatileRoot); }
    }

    /// <summary>
    /// Follows VolatileRoot, including an override of it.
    /// </summary>
    public static string RenderControlDocsRoot
    {
      get { return Path.Combine(VolatileRoot, "RenderControlDocs"); }
    }

    public static string DataRoot
    {
      get { return dataRoot ?? Path.Combine(rootPath, "Data"); }
      set { dataRoot = value; Log.Info("DataRoot = {0}", DataRoot); }
    }

    /// <summary>
    /// Defaults under DataRoot rather than rootPath, so overriding DataRoot also moves Maps unless
    /// MapsRoot itself was set.
    /// </summary>
    public static string MapsRoot
    {
      get { return mapsRoot ?? Path.Combine(DataRoot, "Maps"); }
      set { mapsRoot = value; Log.Info("MapsRoot = {0}", MapsRoot); }
    }

    public static string DataAccessLayerRoot
    {
      get { return Path.Combine(DataRoot, "DAL"); }
    }

    public static string ImageRoot
    {
      get { return Path.Combine(DataRoot, "Image"); }
    }

    public static string ImageCutsRoot
    {
      get { return Path.Combine(DataRoot, "ImageCuts"); }
    }

    public static string ConfigRoot
    {
      get { return cfgRoot ?? Path.Combine(rootPath, "Config"); }
      set { cfgRoot = value; Log.Info("ConfigRoot = {0}", ConfigRoot); }
    }

    public static string LogRoot
    {
      get { return logRoot ?? Path.Combine(rootPath, "Logs"); }
      set { logRoot = value; Log.Info("LogRoot = {0}", LogRoot); }
    }

    public static string ChangesetRoot
    {
      get { return changesetRoot ?? Path.Combine(rootPath, "Changesets"); }
      set { changesetRoot = value; Log.Info("ChangesetRoot = {0}", ChangesetRoot); }
    }

    public static string BackChannelRoot
    {
      get { return backChannelRoot ?? Path.Combine(rootPath, "BackChannel"); }
      set { backChannelRoot = value; Log.Info("BackChannelRoot = {0}", BackChannelRoot); }
    }

    public static string EventRoot
    {
      get { return eventRoot ?? Path.Combine(rootPath, "Events"); }
      set { eventRoot = value; Log.Info("EventRoot = {0}", EventRoot); }
    }

    public static string StatusScriptsRoot
    {
      get { return Path.Combine(ManagedRoot, "StatusScripts"); }
    }

    public static string XmlSchemaRoot
    {
      get { return xmlSchemaRoot ?? Path.Combine(rootPath, "Xsd"); }
      set { xmlSchemaRoot = value; Log.Info("XmlSchemaRoot = {0}", xmlSchemaRoot); }
    }

    /// <summary>
    /// Shares the xmlSchemaRoot field with XmlSchemaRoot, so setting either replaces both; only the
    /// fallback differs, "Xsd" versus "Xsl" under rootPath.
    /// </summary>
    public static string XslRoot
    {
      get { return xmlSchemaRoot ?? Path.Combine(rootPath, "Xsl"); }
      set { xmlSchemaRoot = value; Log.Info("XmlSchemaRoot = {0}", xmlSchemaRoot); }
    }

    /// <summary>
    /// Parent of many derived folders below (StatusScripts, Products, Themes, Flavors, Config,
    /// AudioConfig, DataCuts and the descriptor folders), so overriding it moves them all at once.
    /// </summary>
    public static string ManagedRoot
    {
      get { return managedRoot ?? Path.Combine(rootPath, "Managed"); }
      set { managedRoot = value; Log.Info("ManagedRoot = {0}", managedRoot); }
    }

    public static string InstallRoot
    {
      get { return installRoot ?? Path.Combine(rootPath, "Install"); }
      set { installRoot = value; Log.Info("InstallRoot = {0}", installRoot); }
    }

    /// <summary>
    /// Hangs off SystemRoot, so a SystemRoot override moves it. With defaults it is "c:/Program
    /// Files/SELREFEN/i2/System\Upgrades\Catalogs".
    /// </summary>
    public static string UpgradesCatalogRoot
    {
      get { return Path.Combine(SystemRoot, "Upgrades\\Catalogs"); }
    }

    public static string ProductRoot
    {
      get { return Path.Combine(ManagedRoot, "Products"); }
    }

    public static string ThemeRoot
    {
      get { return Path.Combine(ManagedRoot, "Themes"); }
    }

    public static string FlavorsRoot
    {
      get { return Path.Combine(ManagedRoot, "Flavors"); }
    }

    public static string ManagedConfigRoot
    {
      get { return Path.Combine(ManagedRoot, "Config"); }
    }

    public static string AudioConfigRoot
    {
      get { return Path.Combine(ManagedRoot, "AudioConfig"); }
    }

    public static string DataRecordDescriptorsRoot
    {
      get { return Path.Combine(ManagedRoot, "DataRecordDescriptors"); }
    }

    public static string DataViewDescriptorsRoot
    {
      get { return Path.Combine(ManagedRoot, "DataViewDescriptors"); }
    }

    public static string DataViewDescriptorsXslRoot
    {
      get { return Path.Combine(DataViewDescriptorsRoot, "Xsl"); }
    }

    public static string DataImageDescriptorsRoot
    {
      get { return Path.Combine(ManagedRoot, "DataImageDescriptors"); }
    }

    /// <summary>
    /// Built from RootPath directly with no override field, as is StarBundleStaging, so only
    /// RootPath moves them.
    /// </summary>
    public static string XslDataProcessorsRoot
    {
      get { return Path.Combine(RootPath, "XslDataProcessors"); }
    }

    public static string DataCutsRoot
    {
      get { return Path.Combine(ManagedRoot, "DataCuts"); }
    }

    public static string StarBundleStaging
    {
      get { return Path.Combine(RootPath, "Staging"); }
    }

    /// <summary>
    /// Unlike the other path getters, reading this creates the folder when it is missing, so it can
    /// throw the exceptions of Directory.CreateDirectory. It sits under StateRoot, which cannot be
    /// overridden.
    /// </summary>
    public static string StarBundleInvalidBundles
    {
      get
      {
        string path = Path.Combine(StateRoot, "InvalidStarBundles");
        if (!Directory.Exists(path))
        {
          Directory.CreateDirectory(path);
        }
        return path;
      }
    }

    public static string StarBundleDescriptors
    {
      get { return Path.Combine(ManagedRoot, "StarBundleDescriptors"); }
    }

    public static string SystemRoot
    {
      get { return systemRoot ?? Path.Combine(rootPath, "System"); }
      set { systemRoot = value; Log.Info("SystemRoot = {0}", SystemRoot); }
    }

    /// <summary>
    /// Always rootPath plus "State"; there is no field to override it.
    /// </summary>
    public static string StateRoot
    {
      get { return Path.Combine(rootPath, "State"); }
    }

    public static string GalvavikRoot
    {
      get { return galvavikRoot; }
      set { galvavikRoot = value; Log.Info("GalvavikRoot = {0}", GalvavikRoot); }
    }

    /// <summary>
    /// All Galvavik paths derive from galvavikRoot: "data" below it, then scene, audio, movieClip,
    /// externalImage and image beneath that, while NoConsoleLogs sits directly under the root.
    /// </summary>
    public static string GalvavikDataRoot
    {
      get { return Path.Combine(galvavikRoot, "data"); }
    }

    public static string GalvavikSceneRoot
    {
      get { return Path.Combine(GalvavikDataRoot, "scene"); }
    }

    public static string GalvavikAudioRoot
    {
      get { return Path.Combine(GalvavikDataRoot, "audio"); }
    }

    public static string GalvavikNoConsoleLogsRoot
    {
      get { return Path.Combine(GalvavikRoot, "NoConsoleLogs"); }
    }

    public static string GalvavikMovieClipRoot
    {
      get { return Path.Combine(GalvavikDataRoot, "movieClip"); }
    }

    public static string GalvavikExternalImageRoot
    {
      get { return Path.Combine(GalvavikDataRoot, "externalImage"); }
    }

    public static string GalvavikImageRoot
    {
      get { return Path.Combine(GalvavikDataRoot, "image"); }
    }

    /// <summary>
    /// Plain get and set only; nothing in this class loads it from a file, so it stays 100 unless
    /// code assigns it.
    /// </summary>
    public static int MaxPlaylistIterations
    {
      get { return maxPlaylistIterations; }
      set { maxPlaylistIterations = value; }
    }

    /// <summary>
    /// Returns the live list, which is null before LoadConfigFile, so callers also see entries that
    /// LoadOcmOn8ConfigFile appends later.
    /// </summary>
    public static List<Multicast> MsgIngesterMulticastConfigs
    {
      get { return multicastConfigs; }
    }

    public static string BulletinCrawlLayer { get { return bulletinCrawlLayer; } }
    public static string TextToSpeechVoice { get { return textToSpeechVoice; } }
    public static int TextToSpeechRate { get { return textToSpeechRate; } }
    public static int TextToSpeechVolume { get { return textToSpeechVolume; } }
    /// <summary>
    /// An explicit beep attribute wins; otherwise DefaultTextToSpeechBeep chooses by platform at
    /// the moment of reading, so a later Platform change alters the result.
    /// </summary>
    public static string TextToSpeechBeep { get { return textToSpeechBeep ?? DefaultTextToSpeechBeep; } }
    public static int TextToSpeechVoiceId { get { return textToSpeechVoiceId; } }

    /// <summary>
    /// Tests the I2JR bit rather than equality, so any platform value with that bit set gets the SD
    /// file and every other value, None included, gets the HD file.
    /// </summary>
    public static string DefaultTextToSpeechBeep
    {
      get
      {
        if (!PlatformIsI2Jr)
        {
          return DEFAULT_TTS_BEEP_FILENAME_HD;
        }
        return DEFAULT_TTS_BEEP_FILENAME_SD;
      }
    }

    public static int SceneLoadPreRoll { get { return sceneLoadPreRoll; } }
    public static int SceneCloseDelay { get { return sceneCloseDelay; } }
    public static int SceneLoadTimeout { get { return sceneLoadTimeout; } }
    public static int SceneAsyncOperationTimeout { get { return sceneAsyncOperationTimeout; } }
    public static int PlaylistLoadTimeout { get { return playlistLoadTimeout; } }
    public static int PlaylistCleanupDelay { get { return playlistCleanupDelay; } }
    public static List<string> RenderLayerUpdateList { get { return layerUpdateList; } }
    public static int RenderEngineResponseTimeout { get { return renderEngineResponseTimeout; } }
    public static int RenderEngineReconnectDelay { get { return renderEngineReconnectDelay; } }
    public static int RenderEngineMaxRetryCount { get { return renderEngineMaxRetryCount; } }
    public static bool RenderTsiiTimers { get { return renderTsiiTimers; } }
    public static bool BypassGalvavikCrashHandler { get { return bypassGalvavikCrashHandler; } }
    public static bool PerformanceMonitorEnabled { get { return performanceMonitorEnabled; } }
    public static bool PerformanceLoggingEnabled { get { return performanceLoggingEnabled; } }
    public static bool TimeCodeDisplayEnabled { get { return timeCodeDisplayEnabled; } }
    public static bool VerboseLogEnabled { get { return verboseLogEnabled; } }
    public static bool FileLogEnabled { get { return fileLogEnabled; } }
    public static bool RenderPreviewEnabled { get { return renderPreviewEnabled; } }
    public static bool VideoDongleEnabled { get { return videoDongleEnabled; } }
    public static int RenderPreviewWidth { get { return renderPreviewWidth; } }
    public static int RenderPreviewHeight { get { return renderPreviewHeight; } }
    public static bool SDEnabled { get { return sdEnabled; } }

    public static bool WebRequestDosProtect { get { return webRequestDosProtect; } }
    public static int WebRequestDosRequestLimit { get { return webRequestDosRequestLimit; } }
    public static int WebRequestDosDelay { get { return webRequestDosDelay; } }

    public static bool DefaultMovieEnabled { get { return defaultMovieEnabled; } }
    public static int AbortPumpBlockSecs { get { return abortPumpBlockSecs; } }
    public static XmlNode DefaultMovies { get { return defaultMoviesNode; } }
    public static FilePlayerFmt DefaultFileFormat { get { return defaultFileFormat; } }
    public static FilePlayerEnc DefaultFileEncoding { get { return defaultFileEncoding; } }
    public static int DefaultProgram { get { return defaultProgram; } }
    public static long DefaultVideoPid { get { return defaultVideoPid; } }
    public static long DefaultAudioPid { get { return defaultAudioPid; } }

    /// <summary>
    /// Writable at runtime as well as from LoadConfigFile, where bool.Parse throws FormatException
    /// on anything but true or false.
    /// </summary>
    public static bool DeleteStarBundleOnHookFailure
    {
      get { return deleteStarBundleOnHookFailure; }
      set { deleteStarBundleOnHookFailure = value; }
    }

    public static XmlNode RemoteRender
    {
      get { return remoteRenderNode; }
      set { remoteRenderNode = value; }
    }

    public static bool EnableSmoothing
    {
      get { return enableSmoothing; }
      set { enableSmoothing = value; }
    }

    public static bool UseGDI
    {
      get { return useGDI; }
      set { useGDI = value; }
    }

    public static bool SaveBorders
    {
      get { return saveBorders; }
      set { saveBorders = value; }
    }

    public static int MaxImageCuts
    {
      get { return maxImageCuts; }
      set { maxImageCuts = value; }
    }

    public static string ProcessMonitorUri
    {
      get { return processMonitorUri; }
      set { processMonitorUri = value; }
    }

    /// <summary>
    /// In this class it is read only by MachineIsProvisioned, which merely logs a warning when it
    /// is blank.
    /// </summary>
    public static string IBossProvisionerAddress
    {
      get { return ibossAddress; }
      set { ibossAddress = value; }
    }

    /// RenderController stuff
    public static int TimeDriftThreshhold
    {
      get { return timeDriftThreshhold; }
    }

    #region I2Settings.db-related Stuff

    public static bool OcmOn8Enabled { get { return ocmOn8Enabled; } }
    private static int ocmOn8CityCode = 0;
    public static int OcmOn8CityCode { get { return ocmOn8CityCode; } }

    /// <summary>
    /// Refers to the same Multicast object that LoadOcmOn8ConfigFile appended to the multicast
    /// list, so callers can tell the local entry apart; null while the feature is off.
    /// </summary>
    private static Multicast ocm8Multicast;
    public static Multicast Ocm8Multicast { get { return ocm8Multicast; } }
    private static string ocmOn8DataPid = null;
    public static string OcmOn8DataPid { get { return ocmOn8DataPid; } }
    /// <summary>
    /// Reads the OcmOn8 keys from the machine-product dictionary, loading it first if needed, and
    /// when the feature ends up enabled appends a "LocalOCM" multicast entry bound to interface
    /// 127.0.0.1. Keys that are absent or empty leave current values untouched. Each enabled call
    /// appends another entry, and the list must already exist, so LoadConfigFile has to run first.
    /// </summary>
    public static void LoadOcmOn8ConfigFile()
    {
      LoadMachineProductConfigFile();

      string tempValueStr = null;

      tempValueStr = GetMachineProductConfigValueByKey("OcmOn8CityCode");
      if (tempValueStr != null)
      {
        // On a non-numeric value TryParse writes 0 into the field, so an unparseable city code
        // resets it to 0 rather than keeping the old value.
        Int32.TryParse(tempValueStr, out ocmOn8CityCode);
      }

      tempValueStr = GetMachineProductConfigValueByKey("OcmOn8DataPid");
      if (tempValueStr != null)
      {
        ocmOn8DataPid = tempValueStr;
      }

      tempValueStr = GetMachineProductConfigValueByKey("OcmOn8Enabled");
      if (tempValueStr != null)
      {
        // Case-sensitive: only the exact text "true" enables it, while "True" disables it.
        ocmOn8Enabled = (tempValueStr == "true");
      }

      String OcmOn8MsgIngesterMulticastIpAddress = GetMachineProductConfigValueByKey("OcmOn8MsgIngesterMulticastIpAddress");
      // Without an address the feature is forced off even when the flag above was "true".
      if (OcmOn8MsgIngesterMulticastIpAddress == null)
      {
        ocmOn8Enabled = false;
      }

      String OcmOn8MsgIngesterMulticastPort = GetMachineProductConfigValueByKey("OcmOn8MsgIngesterMulticastPort");
      if (OcmOn8MsgIngesterMulticastPort == null)
      {
        // The port stays a string, as in the Multicast entries read from the main config; 7789 is
        // used when the key is missing or empty.
        OcmOn8MsgIngesterMulticastPort = "7789";
      }

      // Reads the field as finally set by the checks above. Example: Enabled "true", an address
      // present and no port key gives one entry on that address at port 7789.
      if (OcmOn8Enabled)
      {
        Multicast multicast = new Multicast()
        {
          Name = "LocalOCM",
          Address = OcmOn8MsgIngesterMulticastIpAddress,
          IfAddress = "127.0.0.1",
          SrcAddress = null,
          Port = OcmOn8MsgIngesterMulticastPort,
          Priority = false,
          AltVolatileRoot = true
        };
        multicastConfigs.Add(multicast);

        ocm8Multicast = multicast;
      }
    }

    /// <summary>
    /// Returns the stored value, or null when the key is missing or its value is null or empty, so
    /// callers test a single null for both cases. It reads only what LoadMachineProductConfigFile
    /// has already loaded and never loads the file itself.
    /// </summary>
    public static string GetMachineProductConfigValueByKey(String key)
    {
      String returnString = null;
      Dictionary<String,String> dictionary = machineProductConfigDictionary;
      if (dictionary.ContainsKey(key))
      {
        String tempStr = dictionary[key];
        if (!String.IsNullOrEmpty(tempStr))
        {
          returnString = tempStr;
        }
      }
      return returnString;
    }

    /// <summary>
    /// Parses ConfigItem elements under Config/ConfigDef/ConfigItems into the shared dictionary
    /// once per process; after the first success every call returns at once, whatever fname it is
    /// given. fname defaults to MachineProductCfg.xml in ManagedConfigRoot, resolved at call time.
    /// </summary>
    public static void LoadMachineProductConfigFile(string fname = null)
    {
      if (machineProductConfigLoaded)
      {
        return;
      }
      if (fname == null)
      {
        fname = Config.ManagedConfigRoot + "\\MachineProductCfg.xml";
      }
      XmlDocument doc = new XmlDocument();
      // With a null resolver the document does not fetch external resources such as DTDs or
      // external entities while loading.
      doc.XmlResolver = null;

      try
      {
        doc.Load(fname);
      }
      catch (FileNotFoundException)
      {

        // A missing file or folder is not an error: the method returns with the loaded flag still
        // false and the dictionary as it was. Other load failures, such as malformed XML,
        // propagate to the caller.
        return;
      }

      catch (DirectoryNotFoundException)
      {
        return;
      }


      String key = null;
      String value = null;
      Dictionary<String, String> dict = machineProductConfigDictionary;
      foreach (XmlElement cs in doc.SelectNodes("Config/ConfigDef/ConfigItems/ConfigItem"))
      {
        if (cs.Name == "ConfigItem")
        {
          // Each ConfigItem needs both key and value attributes; a missing one makes GetNamedItem
          // return null and the .Value access throws, leaving the dictionary partly filled and the
          // flag false.
          key = cs.Attributes.GetNamedItem("key").Value;
          value = cs.Attributes.GetNamedItem("value").Value;
          // Indexer assignment, so a repeated key keeps the last value instead of throwing.
          dict[key] = value;
        }
      }

      machineProductConfigLoaded = true;
    }


    public static string Ts2InAddress { get { return ts2InAddress; } }
    public static string Ts2InPort { get { return ts2InPort; } }
    public static string Ts2InSrcAddress { get { return ts2InSrcAddress; } }
    /// <summary>
    /// Filled only by LoadSwDecoderConfigFile; all four stay null or false until then.
    /// </summary>
    public static bool Ts2Enabled { get { return ts2Enabled; } }

    private static string ts2InAddress;
    private static string ts2InPort;
    private static string ts2InSrcAddress;
    private static bool ts2Enabled;

    /// <summary>
    /// Reads three optional StarData2 elements from a software-decoder XML file. Only the presence
    /// of Ts2InAddress enables the feature; port and source address are stored independently and
    /// can be set while it stays disabled. Nothing resets Ts2Enabled to false, so a later file
    /// without the address keeps an earlier enablement.
    /// </summary>
    public static void LoadSwDecoderConfigFile(string fname)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;

      try
      {
        doc.Load(fname);
      }
      catch (FileNotFoundException) 
      {
        // As in the machine-product loader, a missing file or folder returns quietly with every
        // value unchanged.
        return;
      }
      catch (DirectoryNotFoundException) 
      {
        return;
      }

      XmlElement cs = null;

      cs = (XmlElement)doc.SelectSingleNode("/SwDecoderConfig/StarData2/Ts2InAddress");

      if (cs != null)
      {
        ts2InAddress = cs.InnerText;
        ts2Enabled = true;
      }

      cs = (XmlElement)doc.SelectSingleNode("/SwDecoderConfig/StarData2/Ts2InPort");

      if (cs != null)
      {
        ts2InPort = cs.InnerText;
      }

      cs = (XmlElement)doc.SelectSingleNode("/SwDecoderConfig/StarData2/Ts2InSrcAddress");

      if (cs != null)
      {
        ts2InSrcAddress = cs.InnerText;
      }
    }

    /// <summary>
    /// Applies the main XML config rooted at a Config element. Unlike the other loaders, a missing
    /// file throws from Load. Each setting changes only when its element or attribute is present;
    /// malformed numbers or booleans throw and stop the method partway, with earlier settings
    /// already applied. Some steps run on every call regardless: the multicast list is rebuilt,
    /// several XmlNode fields are reassigned, possibly to null, and two folders are pushed to other
    /// classes at the end.
    /// </summary>
    public static void LoadConfigFile(string fname)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      doc.Load(fname);

      XmlElement cs;
      // RootPath is read before every other folder so that relative log folders below are joined
      // to the new root.
      cs = (XmlElement)doc.SelectSingleNode("/Config/RootPath");
      if (cs != null)
      {
        RootPath = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/VolatileRoot");
      if (cs != null)
      {
        VolatileRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/AltVolatileRoot");
      if (cs != null)
      {
        AltVolatileRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/DataRoot");
      if (cs != null)
      {
        DataRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/MapsRoot");
      if (cs != null)
      {
        MapsRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/ConfigRoot");
      if (cs != null)
      {
        ConfigRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/LogRoot");
      if (cs != null)
      {
        LogRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/ChangesetRoot");
      if (cs != null)
      {
        ChangesetRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/GalvavikRoot");
      if (cs != null)
      {
        GalvavikRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/ManagedRoot");
      if (cs != null)
      {
        ManagedRoot = cs.InnerText;
      }
      cs = (XmlElement)doc.SelectSingleNode("/Config/DeleteStarBundleOnHookFailure");
      if (cs != null)
      {
        // bool.Parse accepts only true or false, in any letter case; other text throws
        // FormatException.
        DeleteStarBundleOnHookFailure = bool.Parse(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/ProcessManagerUri");
      if (cs != null)
      {
        ProcessMonitorUri = cs.InnerText;
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/IBossProvisionerAddress");
      if (cs != null)
      {
        IBossProvisionerAddress = cs.InnerText;
      }

      // SelrefenPlatform sets both Platform and HeadendProvisionType. A later HeadendProvisionType
      // element overrides only the provision type, so the two can differ.
      cs = (XmlElement)doc.SelectSingleNode("/Config/SelrefenPlatform");
      Config.HeadendProvisionEnum headendProvisionEnum;
      if (cs != null && cs.InnerText != null)
      {
        // The case-insensitive TryParse also accepts numbers and comma lists, so IsDefined narrows
        // the result to a single named member. Example: "i2jr" gives I2JR, while "3" or
        // "I2HD,I2JR" both parse to 3, which is no named member, so the setting is ignored; "None"
        // is accepted.
        bool isWellDefined = Enum.TryParse<Config.HeadendProvisionEnum>(cs.InnerText, true, out headendProvisionEnum);
        if (isWellDefined && Enum.IsDefined(typeof(Config.HeadendProvisionEnum), headendProvisionEnum))
        {
          Config.HeadendProvisionType = headendProvisionEnum;
          Config.Platform = headendProvisionEnum;
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/HeadendProvisionType");
      if (cs != null && cs.InnerText != null)
      {
        bool isWellDefined = Enum.TryParse<Config.HeadendProvisionEnum>(cs.InnerText, true, out headendProvisionEnum);
        if (isWellDefined && Enum.IsDefined(typeof(Config.HeadendProvisionEnum), headendProvisionEnum))
        {
          HeadendProvisionType = headendProvisionEnum;
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/PipelineRoot");
      if (cs != null)
      {
        PipelineRoot = cs.InnerText;
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/ZabbixPath");
      if (cs != null)
      {
        ZabbixPath = cs.InnerText;
      }

      #region Logging
      cs = (XmlElement)doc.SelectSingleNode("/Config/LogHandlers");
      if (cs != null)
      {
        // Each child element is deserialized with a serializer picked by its element name, turned
        // into a live handler by Make and passed to Log.AddHandler. An unrecognised name,
        // including an XML comment node named "#comment", makes GetSerializer throw
        // NotSupportedException and stops the rest of the load. Log.AddHandler is called again for
        // each handler on every load.
        foreach (XmlNode node in cs.ChildNodes)
        {
          using (XmlNodeReader reader = new XmlNodeReader(node))
          {
            LogHandler handler = GetSerializer(node.Name).Deserialize(reader) as LogHandler;
            // backwards compitility..
            if (handler is LogFileLogHandler)
            {
              LogFileLogHandler log = (handler as LogFileLogHandler);
              // Path.Combine keeps an absolute BaseFolder unchanged and joins a relative one to
              // RootPath. Example: "Logs" becomes "c:/Program Files/SELREFEN/i2/Logs" under the
              // default root.
              log.BaseFolder = Path.Combine(RootPath, log.BaseFolder);
            }
            Log.AddHandler(handler.Make());
          }
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/LogLevel");
      if (cs != null)
      {
        Log.SetLogLevel(Log.EnumParse<Log.EntryType>(cs.InnerText));
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/LogErrorProcessingMode");
      if (cs != null)
      {
        Log.SetErrorProcessingMode(Log.EnumParse<Log.ErrorProcessingMode>(cs.InnerText));
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/AsynchronousLogging");
      // The related asynchronous settings are read only when AsynchronousLogging is "true" in any
      // case. Unparseable values fall back to BelowNormal priority, Drop, and a queue limit of
      // 10000.
      if (cs != null && cs.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
      {
        ThreadPriority priority;
        cs = (XmlElement)doc.SelectSingleNode("/Config/AsynchronousLoggingPriority");
        // This Enum.TryParse overload matches names case-sensitively, so "highest" is rejected and
        // BelowNormal is used; the queue option below is parsed the same way.
        if (cs == null || !Enum.TryParse(cs.InnerText, out priority))
        {
          priority = ThreadPriority.BelowNormal;
        }

        AsynchronousLogWriter.QueueFullProcessingOption queueFullProcessingOption;
        cs = (XmlElement)doc.SelectSingleNode("/Config/AsynchronousQueueFullProcessingOption");
        if (cs == null || !Enum.TryParse(cs.InnerText, out queueFullProcessingOption))
        {
          queueFullProcessingOption = AsynchronousLogWriter.QueueFullProcessingOption.Drop;
        }

        int queueMaxDepthLimit;
        cs = (XmlElement)doc.SelectSingleNode("/Config/AsynchronousQueueDepthLimit");
        if (cs == null || !Int32.TryParse(cs.InnerText, out queueMaxDepthLimit))
        {
          queueMaxDepthLimit = 10000;
        }

        Log.EnableAsynchWrites(priority, queueMaxDepthLimit, queueFullProcessingOption);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/LogIncludeTimeStampEntry");
      if (cs != null)
      {
        // Any text other than "true" in some letter case, empty text included, turns the entry
        // off; the two settings below follow the same rule.
        Log.SetTimeStampEntry(cs.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase));
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/LogIncludeProcessEntry");
      if (cs != null)
      {
        Log.SetProcessEntry(cs.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase));
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/LogIncludeThreadEntry");
      if (cs != null)
      {
        Log.SetThreadEntry(cs.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase));
      }
      #endregion

      #region MsgIngester settings
      {
        XmlNodeList cslist = doc.SelectNodes("/Config/MsgIngester/Multicast");
        if (cslist != null)
        {
          // Rebuilt from scratch on each call, which discards any LocalOCM entry
          // LoadOcmOn8ConfigFile appended earlier; with no Multicast elements the result is an
          // empty list.
          multicastConfigs = new List<Multicast>();
          foreach (XmlNode cs2 in cslist)
          {
            bool priorityDataSource = false;
            XmlAttribute priorityNode = cs2.Attributes["priority"];
            if(priorityNode != null && !String.IsNullOrEmpty(priorityNode.InnerText))
            {
              // Convert.ToBoolean accepts true or false in any case and throws FormatException
              // otherwise; a missing or empty attribute keeps false.
              priorityDataSource = Convert.ToBoolean(priorityNode.InnerText);
            }

            bool useVolatileRootAlt = false;
            XmlAttribute altVolatileRootNode = cs2.Attributes["altVolatileRoot"];
            if(altVolatileRootNode != null && !String.IsNullOrEmpty(altVolatileRootNode.InnerText))
            {
              useVolatileRootAlt = Convert.ToBoolean(altVolatileRootNode.InnerText);
            }

            XmlAttribute ifAddressNode = cs2.Attributes["ifAddress"];
            string ifAddress = null;
            // Empty ifAddress and srcAddress attributes are stored as null, the same as missing
            // ones.
            if (ifAddressNode != null && !String.IsNullOrEmpty(ifAddressNode.InnerText))
            {
              ifAddress = ifAddressNode.InnerText;
            }

            XmlAttribute srcAddressNode = cs2.Attributes["srcAddress"];
            string srcAddress = null;
            if (srcAddressNode != null && !String.IsNullOrEmpty(srcAddressNode.InnerText))
            {
              srcAddress = srcAddressNode.InnerText;
            }

            // name, address and port are required: a missing one yields a null attribute and the
            // .InnerText access throws NullReferenceException. The port is kept as text, not
            // parsed.
            Multicast multicast = new Multicast()
            {
              Name = cs2.Attributes["name"].InnerText,
              Address = cs2.Attributes["address"].InnerText,
              IfAddress = ifAddress,
              SrcAddress = srcAddress,
              Port = cs2.Attributes["port"].InnerText,
              Priority = priorityDataSource,
              AltVolatileRoot = useVolatileRootAlt
            };
            multicastConfigs.Add(multicast);
          }
        }
      }
      #endregion

      #region RemoteManagement settings
      cs = (XmlElement)doc.SelectSingleNode("/Config/RemoteManagement/DosProtection");
      if (cs != null)
      {
        // Exact comparison: once the element exists, a missing enabled attribute or "True"
        // switches protection off, even though the field defaults to true.
        webRequestDosProtect = cs.GetAttribute("enabled") == "true";

        string tempStr = cs.GetAttribute("requestLimit");
        if (!String.IsNullOrEmpty(tempStr))
        {
          // Convert.ToInt32 throws FormatException on non-numeric text; empty or missing
          // attributes keep the defaults of 15 and 60000.
          webRequestDosRequestLimit = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("delay");
        if (!String.IsNullOrEmpty(tempStr))
        {
          webRequestDosDelay = Convert.ToInt32(tempStr);
        }
      }
      #endregion

      #region RenderController settings
      cs = (XmlElement)doc.SelectSingleNode("/Config/TimeDriftThreshhold");
      if (cs != null)
      {
        // Only the element's presence is checked, so empty or non-numeric text throws
        // FormatException here.
        timeDriftThreshhold = Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/BulletinCrawlLayer");
      if (cs != null)
      {
        bulletinCrawlLayer = cs.InnerText;
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/TextToSpeechVoice");
      if (cs != null)
      {
        // The voice text is taken as it is, even when empty, whereas the numeric attributes below
        // are applied only when they parse; unparseable numbers are skipped silently rather than
        // thrown.
        textToSpeechVoice = cs.InnerText;
        string temp_string = cs.GetAttribute("rate");
        int temp_int;
        if (!String.IsNullOrWhiteSpace(temp_string)
          && Int32.TryParse(temp_string, out temp_int))
        {
          textToSpeechRate = temp_int;
        }
        temp_string = cs.GetAttribute("volume");
        if (!String.IsNullOrWhiteSpace(temp_string)
          && Int32.TryParse(temp_string, out temp_int))
        {
          textToSpeechVolume = temp_int;
        }
        temp_string = cs.GetAttribute("beep");
        if (!String.IsNullOrWhiteSpace(temp_string))
        {
          // Trimmed so surrounding whitespace does not reach the file name; when the attribute is
          // absent, TextToSpeechBeep keeps its platform default.
          textToSpeechBeep = temp_string.Trim();
        }
        temp_string = cs.GetAttribute("id");
        int temp_voice_id;
        if (!String.IsNullOrWhiteSpace(temp_string)
          && Int32.TryParse(temp_string, out temp_voice_id))
        {
          textToSpeechVoiceId = temp_voice_id;
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/RenderController/Settings");
      if (cs != null)
      {
        string tempStr;

        tempStr = cs.GetAttribute("preRoll");
        if (!String.IsNullOrEmpty(tempStr))
        {
          sceneLoadPreRoll = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("closeDelay");
        if (!String.IsNullOrEmpty(tempStr))
        {
          sceneCloseDelay = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("cleanupDelay");
        if (!String.IsNullOrEmpty(tempStr))
        {
          playlistCleanupDelay = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("reconnectDelay");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderEngineReconnectDelay = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("reconnectMaxRetries");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderEngineMaxRetryCount = Convert.ToInt32(tempStr);
        }

        // One attribute drives both renderTsiiTimers and the public UseTsiiBoard property, so they
        // agree once it has been read.
        tempStr = cs.GetAttribute("tsiiBoardInstalled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderTsiiTimers = Convert.ToBoolean(tempStr);
          UseTsiiBoard = renderTsiiTimers;
        }

        tempStr = cs.GetAttribute("bypassGalvavikCrashHandler");
        if (!String.IsNullOrEmpty(tempStr))
        {
          bypassGalvavikCrashHandler = Convert.ToBoolean(tempStr);
        }

        // Only Layer elements whose updateAllowed parses to true add their text to the update
        // list; a missing attribute or false skips the layer, and a non-boolean value throws.
        foreach (XmlElement el in cs.SelectNodes("Layer"))
        {
          tempStr = el.GetAttribute("updateAllowed");
          if (!String.IsNullOrEmpty(tempStr))
          {
            bool layerUpdate = Convert.ToBoolean(tempStr);
            if (layerUpdate)
            {
              layerUpdateList.Add(el.InnerText);
            }
          }
        }
      }

      // Each timeout is replaced only when its attribute is non-empty; non-numeric text throws
      // FormatException from Convert.ToInt32.
      cs = (XmlElement)doc.SelectSingleNode("/Config/RenderController/Timeouts");
      if (cs != null)
      {
        string tempStr;

        tempStr = cs.GetAttribute("sceneLoadTimeout");
        if (!String.IsNullOrEmpty(tempStr))
        {
          sceneLoadTimeout = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("playlistLoadTimeout");
        if (!String.IsNullOrEmpty(tempStr))
        {
          playlistLoadTimeout = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("responseTimeout");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderEngineResponseTimeout = Convert.ToInt32(tempStr);
        }

        tempStr = cs.GetAttribute("sceneAsyncOperationTimeout");
        if (!String.IsNullOrEmpty(tempStr))
        {
          sceneAsyncOperationTimeout = Convert.ToInt32(tempStr);
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/RenderController/Logging");
      if (cs != null)
      {
        string tempStr;

        tempStr = cs.GetAttribute("verboseLogEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          verboseLogEnabled = Convert.ToBoolean(tempStr);
        }
        tempStr = cs.GetAttribute("fileLogEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          fileLogEnabled = Convert.ToBoolean(tempStr);
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/RenderController/Performance");
      if (cs != null)
      {
        string tempStr;

        tempStr = cs.GetAttribute("performanceMonitorEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          performanceMonitorEnabled = Convert.ToBoolean(tempStr);
        }

        tempStr = cs.GetAttribute("performanceLoggingEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          performanceLoggingEnabled = Convert.ToBoolean(tempStr);
        }

        tempStr = cs.GetAttribute("timeCodeDisplayEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          timeCodeDisplayEnabled = Convert.ToBoolean(tempStr);
        }
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/RenderController/RenderOptions");
      if (cs != null)
      {
        string tempStr;

        tempStr = cs.GetAttribute("renderPreview");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderPreviewEnabled = Convert.ToBoolean(tempStr);
        }

        tempStr = cs.GetAttribute("videoDongle");
        if (!String.IsNullOrEmpty(tempStr))
        {
          videoDongleEnabled = Convert.ToBoolean(tempStr);
        }

        tempStr = cs.GetAttribute("renderPreviewWidth");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderPreviewWidth = int.Parse(tempStr);
        }

        tempStr = cs.GetAttribute("renderPreviewHeight");
        if (!String.IsNullOrEmpty(tempStr))
        {
          renderPreviewHeight = int.Parse(tempStr);
        }

        tempStr = cs.GetAttribute("sdEnabled");
        if (!String.IsNullOrEmpty(tempStr))
        {
          sdEnabled = Convert.ToBoolean(tempStr);
        }
      }

      // These go through the public setters, which only store the value; an empty element throws
      // from Convert because only presence is checked.
      cs = (XmlElement)doc.SelectSingleNode("/Config/ImageProcessing/EnableSmoothing");
      if (cs != null)
      {
        EnableSmoothing = Convert.ToBoolean(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/ImageProcessing/UseGDI");
      if (cs != null)
      {
        UseGDI = Convert.ToBoolean(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/ImageProcessing/SaveBorders");
      if (cs != null)
      {
        SaveBorders = Convert.ToBoolean(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/ImageProcessing/MaxImageCuts");
      if (cs != null)
      {
        MaxImageCuts = Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/AbortPumpBlockSecs");
      if (cs != null)
      {
        abortPumpBlockSecs = Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultMovieEnabled");
      if (cs != null)
      {
        defaultMovieEnabled = Convert.ToBoolean(cs.InnerText);
      }

      // Assigned without a presence check, so a config without DefaultMovies clears a node set by
      // an earlier load.
      defaultMoviesNode = doc.SelectSingleNode("/Config/DataPump/DefaultMovies");

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultFilePlayerFormat");
      if (cs != null)
      {
        // The integer is cast straight to the enum without checking that it names a member;
        // non-numeric text throws FormatException.
        defaultFileFormat = (FilePlayerFmt)Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultFilePlayerEncoding");
      if (cs != null)
      {
        defaultFileEncoding = (FilePlayerEnc)Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultProgram");
      if (cs != null)
      {
        defaultProgram = Convert.ToInt32(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultVideoPid");
      if (cs != null)
      {
        // PIDs are read as 64-bit values; the -1 defaults stay when the elements are absent.
        defaultVideoPid = Convert.ToInt64(cs.InnerText);
      }

      cs = (XmlElement)doc.SelectSingleNode("/Config/DataPump/DefaultAudioPid");
      if (cs != null)
      {
        defaultAudioPid = Convert.ToInt64(cs.InnerText);
      }
      #endregion
      {
        string MsgFeederDataTypeStr = "";
        //new settings needed for MsgFeeder
        XmlNodeList csNodeList = doc.SelectNodes("/Config/MsgFeeder/DataType");
        // Reassigned on every call, so it becomes null when the config has no MsgFeeder element.
        MsgFeederNode = doc.SelectSingleNode("/Config/MsgFeeder");
        if (csNodeList != null)
        {
          foreach (XmlNode cs2 in csNodeList)
          {
            if (cs2 != null)
            {
              // Only non-empty DataType texts are added, and the list is appended to rather than
              // replaced, so a type can appear more than once after repeated loads.
              MsgFeederDataTypeStr = cs2.InnerText;
              if (!String.IsNullOrEmpty(MsgFeederDataTypeStr))
              {
                MsgFeederDataTypes.Add(MsgFeederDataTypeStr);
              }
            }
          }
        }

        XmlNodeList csWatchPts = doc.SelectNodes("/Config/WatchPoints/WatchPoint");
        if (csWatchPts != null)
        {
          foreach (XmlNode cs2 in csWatchPts)
          {
            string WatchPointName = cs2.Attributes["name"].Value;
            // Each WatchPoint needs name and threshold attributes; a missing one throws
            // NullReferenceException and a non-integer threshold throws FormatException, with
            // earlier watch points already added.
            Int32 WatchPointThreshold = Int32.Parse(cs2.Attributes["threshold"].Value);
            PerformanceCounterWatchPointList.Add
              (
                new PerformanceCounterWatchPoint()
                {
                  CounterName = WatchPointName,
                  Threshold = WatchPointThreshold
                }
              );
          }
        }

        // Like the other node fields, reassigned even to null when RemoteRender is absent.
        remoteRenderNode = doc.SelectSingleNode("/Config/RemoteRender");

        // Runs last so the two other classes receive the folders after any VolatileRoot or
        // EventRoot override above; these are plain assignments, so a later change to either
        // folder is not passed on by this class.
        MsgDecryptEncryptBase.TempFolder = Config.VolatileRoot;
        SELREFEN.SE.Util.BackChannelEvents.EventLogger.EventFolder = Config.EventRoot;
      }
    }
    #endregion

    /// <summary>
    /// Lists the log handler base type and seven handler types. GetSerializer builds serializers
    /// for six of them, and an element named LogHandler or ErrorFloodHandler reaches its default
    /// branch.
    /// </summary>
    private static Type[] GetLogHandlerTypes()
    {
      return new Type[]
      {
        typeof(LogHandler),
        typeof(ConsoleLogHandler),
        typeof(DebugLogHandler),
        typeof(LogFileLogHandler),
        typeof(ErrorFloodHandler),
        typeof(UdpSendLogHandler),
        typeof(SMTPLogHandler),
        typeof(FilteredLogHandler)
      };
    }
    /// <summary>
    /// Matches the element name exactly and case-sensitively, and builds a new XmlSerializer for
    /// one concrete type on every call.
    /// </summary>
    private static XmlSerializer GetSerializer(string name)
    {
      switch (name)
      {
        case "ConsoleLogHandler": return new XmlSerializer(typeof(ConsoleLogHandler));
        case "FilteredLogHandler": return new XmlSerializer(typeof(FilteredLogHandler));
        case "SMTPLogHandler": return new XmlSerializer(typeof(SMTPLogHandler));
        case "LogFileLogHandler": return new XmlSerializer(typeof(LogFileLogHandler));
        case "DebugLogHandler": return new XmlSerializer(typeof(DebugLogHandler));
        case "UdpSendLogHandler": return new XmlSerializer(typeof(UdpSendLogHandler));
        default: throw new NotSupportedException(string.Format("Serializer for {0} not found", name));
      }
    }

    #region macro substitution
    /// <summary>
    /// Replaces each "{Name}" in dynamicPath with the value of the public static Config property of
    /// that name. Example: "{DataRoot}\x" becomes "c:/Program Files/SELREFEN/i2/Data\x" under
    /// default settings. The lookup is case-sensitive.
    /// </summary>
    public static string ResolveConfigPath(string dynamicPath)
    {
      // Each match is replaced by the lambda's return value; the first macro that cannot be
      // resolved throws, so no partly expanded path is returned. Text with no braces comes back
      // unchanged.
      string expandedPath = macroSubstitutionRegex.Replace(dynamicPath, (m) =>
      {
        string propertyName = m.Groups[1].Value;

        // GetProperty finds public properties by exact name, so computed properties qualify too;
        // resolving StarBundleInvalidBundles through a macro creates its folder as a side effect.
        PropertyInfo info = typeof(Config).GetProperty(propertyName);
        if (info != null && info.CanRead)
        {
          object propValue = info.GetValue(null, null);
          // Only string values are used: a property of another type such as MaxPlaylistIterations,
          // a null value or an empty string all fall through to the exception.
          string text = propValue as String;
          if (!String.IsNullOrEmpty(text))
          {
            return text;
          }
        }

        throw new Exception(String.Format("Path substitution failed. Property not defined. var: '{0}'", propertyName));
      });
      return expandedPath;
    }

    #endregion

    #region bootstrap

    /// <summary>
    /// Rewrites the "value" attribute of the node at logPath in place: a relative path is first
    /// joined to RootPath, then "{0}" in the result is replaced by aName. Example: "Logs\{0}.log"
    /// with RootPath "c:/Program Files/SELREFEN/i2/" and aName "I2Service" becomes "c:/Program
    /// Files/SELREFEN/i2/Logs\I2Service.log". A missing node throws NullReferenceException, and a
    /// literal brace in the path makes String.Format throw FormatException.
    /// </summary>
    private static void FormatLogPath(XmlElement e, string logPath, string aName)
    {
      string rpath = RootPath;
      XmlElement node = (XmlElement)e.SelectSingleNode(logPath);
      string value = node.GetAttribute("value");
      if (!Path.IsPathRooted(value))
      {
        value = Path.Combine(rpath, value);
      }
      value = String.Format(value, aName);
      node.SetAttribute("value", value);
    }
    #endregion

    #region Provisioning Config Code
    /// <summary>
    /// Reports whether three files under ManagedConfigRoot look provisioned: MachineConfig.xml
    /// needs a non-blank HeadendId, MachineProductCfg.xml needs at least one ConfigItem, and
    /// StarFlags.xml must load, though a missing universe flag only logs a warning. Any exception,
    /// a missing file included, is logged by message and yields false. The files are read directly;
    /// the cached machine-product dictionary is neither used nor filled.
    /// </summary>
    public static bool MachineIsProvisioned()
    {
      bool isProvisioned = false;
      string pathConfig;
      XmlDocument doc;
      XmlNode node;
      XmlNodeList nodeList;
      try
      {
        // A blank provisioner address is only logged and does not affect the result.
        if (String.IsNullOrWhiteSpace(IBossProvisionerAddress))
        {
          Log.Warning("No IBOSS provisioner address is defined in I2AppConfig.xml");
        }
        else
        {
          Log.Debug("IBOSS provisioner address:" + Config.IBossProvisionerAddress);
        }

        pathConfig = Path.Combine(ManagedConfigRoot, "MachineConfig.xml");
        doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(pathConfig);
        node = doc.SelectSingleNode(@"MachineConfig/HeadendId");
        if (node == null)
        {
          throw new Exception("HeadendId node is missing in " + pathConfig);
        }
        if (String.IsNullOrWhiteSpace(node.InnerText))
        {
          throw new Exception("HeadendId node is blank in " + pathConfig);
        }
        Log.Debug("HeadendId:" + node.InnerText);


        pathConfig = Path.Combine(ManagedConfigRoot, "MachineProductCfg.xml");
        doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(pathConfig);
        nodeList = doc.SelectNodes("Config/ConfigDef/ConfigItems/ConfigItem");
        int count = 0;
        foreach (XmlNode item in nodeList)
        {
          var interim = item as XmlElement;
          if (interim != null)
          {
            string value = interim.GetAttribute("value");
            if (!String.IsNullOrWhiteSpace(value))
            {
              count++;
            }
          }
        }
        // The check counts ConfigItem elements, not the non-blank values tallied above, so a file
        // whose items all have blank values still passes; the tally is only logged.
        if (nodeList.Count == 0)
        {
          throw new Exception("There are no values configured in " + pathConfig);
        }
        Log.Debug("Configured values:" + count);


        pathConfig = Path.Combine(ManagedConfigRoot, "StarFlags.xml");
        doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.Load(pathConfig);
        nodeList = doc.SelectNodes("StarFlags/Flag");

        bool checkUniverse = false;
        foreach (XmlNode item in nodeList)
        {
          if (!String.IsNullOrWhiteSpace(item.InnerText))
          {
            // Matches any flag whose text contains "universe" in any letter case, for example
            // "Universe" or "UNIVERSE2".
            if (item.InnerText.ToLower().Contains("universe"))
            {
              checkUniverse = true;
              Log.Debug("Universe:" + item.InnerText);
            }
          }
        }
        if (!checkUniverse)
        {
          Log.Warning("No universe is specified in " + pathConfig);
        }

        // Reached only when all three files loaded and the two hard checks passed.
        isProvisioned = true;
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message);
        isProvisioned = false;
      }

      return isProvisioned;
    }

    /// <summary>
    /// Each member is a distinct bit so values can be combined; the PlatformIs properties test
    /// single bits, while the parsing in LoadConfigFile accepts only single named members.
    /// </summary>
    [Flags]
    public enum HeadendProvisionEnum
    {
      None = 0,
      I2HD = 1,
      I2JR = 2,
      I2XD = 4,
      I2STV = 8,
    }

    public static HeadendProvisionEnum HeadendProvisionType
    {
      get { return headendProvisionType; }
      set { headendProvisionType = value; Log.Info("HeadendProvisionType = {0}", headendProvisionType); }
    }

    public static HeadendProvisionEnum Platform
    {
      get { return platform; }
      set { platform = value; Log.Info("Platform = {0}", platform); }
    }

    /// <summary>
    /// Bit tests on Platform. Example: Platform I2JR (2) makes PlatformIsI2Jr true and the other
    /// three false; None (0) makes all four false.
    /// </summary>
    public static bool PlatformIsI2HD { get { return (Platform & HeadendProvisionEnum.I2HD) != 0; } }
    public static bool PlatformIsI2Jr { get { return (Platform & HeadendProvisionEnum.I2JR) != 0; } }
    public static bool PlatformIsI2XD { get { return (Platform & HeadendProvisionEnum.I2XD) != 0; } }
    public static bool PlatformIsI2STV { get { return (Platform & HeadendProvisionEnum.I2STV) != 0; } }

    /// <summary>
    /// Switches on the exact Platform value: I2HD, I2JR and I2XD each have their own file, while
    /// I2STV, None or any combined value get "startup_min.cfg".
    /// </summary>
    public static String PipelineConfigFile
    {
      get
      {
        switch (Platform)
        {
          case HeadendProvisionEnum.I2HD:
            return "startup_Hd.cfg";
          case HeadendProvisionEnum.I2JR:
            return "startup.cfg";
          case HeadendProvisionEnum.I2XD:
            return "startup_Xd.cfg";
          default:
            return "startup_min.cfg";
        }
      }
    }

    /// <summary>
    /// Independent of rootPath; LoadConfigFile sets it from the PipelineRoot element.
    /// </summary>
    public static string PipelineRoot
    {
      get { return pipelineRoot; }
      set { pipelineRoot = value; Log.Info("PipelineRoot = {0}", Config.PipelineRoot); }
    }

    /// <summary>
    /// Path of the file in the volatile folder that flags
    /// to the render controller that the provisioning
    /// step for the I2Jr is completed. 
    /// </summary>
    public static string ProvisioningFlagPath
    {
      // Follows VolatileRoot at each read. Example with defaults: "c:/Program
      // Files/SELREFEN/i2/Volatile\PROVISIONING".
      get
      {
        // file path of the provisioning flag
        return Path.Combine(Config.VolatileRoot, "PROVISIONING");
      }
    }
    #endregion

    /// <summary>
    /// Null until LoadConfigFile finds the matching element; it has no default path.
    /// </summary>
    public static string ZabbixPath
    {
      get;
      set;
    }

    /// <summary>
    /// Joins prodGroup under ProductRoot. Example with defaults: "Sample" gives "c:/Program
    /// Files/SELREFEN/i2/Managed\Products\Sample"; a rooted prodGroup replaces the whole path, as
    /// Path.Combine does.
    /// </summary>
    public static string GetProductDir(string prodGroup)
    {
      return Path.Combine(Config.ProductRoot, prodGroup);
    }
  }
}
