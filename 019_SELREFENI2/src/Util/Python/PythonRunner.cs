/*
 * Hosts an IronPython engine that compiles one script file and runs it against scopes built from a
 * shared default scope. The default scope collects imports, globals and code added through
 * AddImportStatement, AddDefaultModuleGlobal and Execute. Run and RunScript(context) copy those
 * globals into a new scope, then add the context's properties before executing. FileName must be
 * set first, because setting it compiles the script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.Python
{
public class PythonRunner : Disposable
{
  private CompiledCode script;
  private ScriptScope clr;
  private ScriptEngine pe;
  private ScriptScope defaultModule;
  private string fileName;

  public PythonRunner(){
    Init();
  }
  
  public PythonRunner(string fileName){
    Init();
    FileName = fileName;
  }

  /// <summary>
  /// Each runner gets its own engine and empty default scope, so globals added to one runner are
  /// not seen by another.
  /// </summary>
  private void Init() {
    script = null;
    pe = IronPython.Hosting.Python.CreateEngine();
    defaultModule = pe.CreateScope();
    clr = pe.ImportModule("clr");
  }

  protected override void DisposeManaged()
  {
    script = null;
    clr = null;
    // Shutting down the runtime ends this engine, so the runner cannot be used after disposal.
    pe.Runtime.Shutdown();
    pe = null;
  }

  public string FileName
  {
    get { return fileName; }
    set
    {
      fileName = value;
      // The file is read and compiled at once, so a missing file or syntax error throws here
      // rather than in Run.
      script = pe.CreateScriptSourceFromFile(fileName).Compile();
    }
  }

  public IDictionary<string, object> DefaultGlobals
  {
    // Returns a snapshot copy; editing the dictionary does not change the default scope.
    get { return defaultModule.GetItems().ToDictionary(i => i.Key, i => (object)i.Value); }
  }

  public void AddReference(string assemblyName)
  {
    pe.Runtime.LoadAssembly(Assembly.Load(assemblyName));
  }

  public void AddImportStatement(string statement)
  {
    pe.Execute("import " + statement, defaultModule);
  }

  public void AddToPath(string pythonLibPath)
  {
    var paths = pe.GetSearchPaths();
    paths.Add(pythonLibPath);
    pe.SetSearchPaths(paths);
  }

  public void AddDefaultModuleGlobal(string name, object value)
  {
    defaultModule.SetVariable(name, value);
  }

  public ScriptScope CreateModule(string moduleName, IDictionary<string, object> globals, 
                                   bool publishMode)
  {
    ScriptScope module = pe.CreateScope();
    foreach (var global in globals) module.SetVariable(global.Key, global.Value);
    return module;
  }

  public bool Run(PythonContext context)
  {
    return Run(context, ex => { Log.Error(ex.Message); });
  }

  public bool Run(PythonContext context, OnError onErr)
  {
    var ret = true;
    // A fresh scope per call keeps variables the script defines out of the default scope and away
    // from later runs.
    var mod = CreateModule("", DefaultGlobals, false);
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
      // Any exception, including one from ApplyContext, yields false; with a null handler the
      // error is simply dropped.
      ret = false;
    }
    finally
    {
      // The names are copied with ToList before removal so the scope is not changed while being
      // enumerated; this runs even after a failure.
      foreach (string name in mod.GetVariableNames().ToList()) mod.RemoveVariable(name);
    }

    return ret;
  }

  public ScriptScope RunScript(PythonContext context)
  {
    ScriptScope mod = CreateModule("", DefaultGlobals, false);
    return RunScript(context, mod);
  }

  public ScriptScope RunScript(PythonContext context, ScriptScope module)
  {
    try
    {
      ApplyContext(module, context);
      script.Execute(module);
    }
    catch (Exception ex)
    {
      Log.Error(ex.Message);
      // Errors are logged and reported as a null scope instead of being thrown.
      return null;
    }

    return module;
  }

  public void Execute(string code)
  {
    pe.Execute(code, defaultModule);
  }

  public void Execute(string code, ScriptScope mod)
  {
    pe.Execute(code, mod);
  }

  public T EvaluateAs<T>(string expression)
  {
    return pe.Execute<T>(expression, defaultModule);
  }

  public T EvaluateAs<T>(string expression, ScriptScope mod)
  {
    return pe.Execute<T>(expression, mod);
  }

  static OnError ax;

  public delegate void OnError(Exception ex);

  public static object RunScriptWithoutLeaking(string filename, params object[] args)
  {
    return PythonExecutor.RunScriptWithoutLeaking(filename, args);
  }

  private static void ApplyContext(ScriptScope module, PythonContext context)
  {
    // Props are set after the default globals, so a context value named "x" replaces a default
    // global "x".
    if (context.Props == null)
    {
      return;
    }

    foreach (var prop in context.Props)
    {
      module.SetVariable(prop.Key, prop.Value);
    }
  }
}
}
