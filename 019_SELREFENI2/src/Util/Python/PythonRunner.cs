using System;
using System.Collections.Generic;
using IronPython.Hosting;
using IronPython.Modules;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.Python
{
public class PythonRunner : Disposable
{
  private CompiledCode script;
  private ClrModule clr;
  private PythonEngine pe;
  private string fileName;

  public PythonRunner(){
    Init();
  }
  
  public PythonRunner(string fileName){
    Init();
    FileName = fileName;
  }

  private void Init() {
    script = null;
    pe = new PythonEngine();
    clr = (ClrModule) pe.Import("clr");
  }

  /// <summary>
  /// The clr module is disposed before the engine is shut down and disposed.
  /// </summary>
  protected override void DisposeManaged()
  {
    script = null;
    clr.Dispose();
    clr = null;
    pe.Shutdown();
    pe.Dispose();
    pe = null;
  }

  public string FileName
  {
    get { return fileName; }
    set
    {
      fileName = value;
      // Setting the file name compiles at once, so a missing or invalid file throws here rather
      // than at run time.
      script = pe.CompileFile(fileName);
    }
  }

  public IDictionary<string, object> DefaultGlobals
  {
    get { return pe.DefaultModule.Globals; }
  }

  public void AddReference(string assemblyName)
  {
    clr.AddReference(assemblyName);
  }

  public void AddImportStatement(string statement)
  {
    pe.Import(statement);
  }

  public void AddToPath(string pythonLibPath)
  {
    pe.AddToPath(pythonLibPath);
  }

  public void AddDefaultModuleGlobal(string name, object value)
  {
    pe.DefaultModule.Globals[name] = value;
  }

  public EngineModule CreateModule(string moduleName, IDictionary<string, object> globals, 
                                   bool publishMode)
  {
    return pe.CreateModule(moduleName, globals, publishMode);
  }

  public bool Run(PythonContext context)
  {
    return Run(context, ex => { Log.Error(ex.Message); });
  }

  /// <summary>
  /// Returns false when the script or context application throws; onErr may be null, in which case
  /// the failure is only reported through the return value.
  /// </summary>
  public bool Run(PythonContext context, OnError onErr)
  {
    var ret = true;
    // Each run gets its own unnamed module seeded with a copy of the default globals, so values
    // set by one run never reach the defaults or a later run.
    var mod = pe.CreateModule("",
                              new Dictionary<string, object>(pe.DefaultModule.Globals),
                              false);
    try
    {
      ApplyContext(mod, context);
      script.Execute(mod);
    }
    catch (Exception ex)
    {
      if (onErr != null)
      {
        onErr(ex);
      }
      ret = false;
    }
    finally
    {
      // Clearing the per-run globals on both success and failure drops references to context
      // values as soon as the run ends.
      mod.Globals.Clear();
      // Resets the engine's recorded exception state after every run, whether or not the script
      // threw.
      pe.Sys.ClearException();
    }

    return ret;
  }

  public EngineModule RunScript(PythonContext context)
  {
    EngineModule mod = pe.CreateModule("",
                              new Dictionary<string, object>(pe.DefaultModule.Globals),
                              false);
    return RunScript(context, mod);
  }

  /// <summary>
  /// Returns null on failure after logging the message; unlike Run, the module's globals are kept
  /// so the caller can read script results.
  /// </summary>
  public EngineModule RunScript(PythonContext context, EngineModule module)
  {
    try
    {
      ApplyContext(module, context);
      script.Execute(module);
    }
    catch (Exception ex)
    {
      Log.Error(ex.Message);
      return null;
    }
    finally
    {
      pe.Sys.ClearException();
    }

    return module;
  }

  public void Execute(string code)
  {
    try
    {
      pe.Execute(code);
    }
    finally
    {
      pe.Sys.ClearException();
    }
  }

  public void Execute(string code, EngineModule mod)
  {
    try
    {
      pe.Execute(code, mod);
    }
    finally
    {
      pe.Sys.ClearException();
    }
  }

  public T EvaluateAs<T>(string expression)
  {
    try
    {
      return pe.EvaluateAs<T>(expression);
    }
    finally
    {
      pe.Sys.ClearException();
    }
  }

  public T EvaluateAs<T>(string expression, EngineModule mod)
  {
    try
    {
      return pe.EvaluateAs<T>(expression, mod);
    }
    finally
    {
      pe.Sys.ClearException();
    }
  }

  static OnError ax;

  public delegate void OnError(Exception ex);

  public static object RunScriptWithoutLeaking(string filename, params object[] args)
  {
    return PythonExecutor.RunScriptWithoutLeaking(filename, args);
  }

  /// <summary>
  /// A null Props leaves the module unchanged; existing globals with the same key are overwritten.
  /// </summary>
  private static void ApplyContext(EngineModule module, PythonContext context)
  {
    if (context.Props == null)
    {
      return;
    }

    foreach (var prop in context.Props)
    {
      module.Globals[prop.Key] = prop.Value;
    }
  }
}
}
