/*
 * Runs an IronPython script's Run function inside a throwaway child AppDomain and unloads that
 * domain afterwards. RunScriptWithoutLeaking, working in the calling domain, creates the child and
 * stores the log folder under "PythonExecutorRoot" so both domains resolve GetRootTempFolder to
 * the same place. It then calls RunFile on a PythonExecutor proxied into the child. XmlDocument
 * arguments cross the boundary as PythonSerializedXmlDocument wrappers, which CopyArgs makes and
 * unpacks on each side in each direction. The child writes log lines to a file named after its
 * domain, and the caller replays them into its own Log after the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.Python
{
    /// <summary>
    /// Deriving from MarshalByRefObject makes CreateInstanceAndUnwrap return a proxy, so calls to
    /// RunFile execute in the child domain.
    /// </summary>
    class PythonExecutor : MarshalByRefObject
    {
        internal static object RunScriptWithoutLeaking(string filename, params object[] args)
        {
            AppDomain children = null;
            object result = null;
            try
            {
                // Choose unique name for the child app domain
                var childName = "PythonDomain-" + Guid.NewGuid();

                // Make sure the log directory exists and the child's log file is fresh
                var logRootDir = GetRootTempFolder();
                if (!Directory.Exists(logRootDir))
                {
                    Directory.CreateDirectory(logRootDir);
                }
                var logfile = Path.Combine(logRootDir, childName + ".log.txt");
                // The log file name is the child's friendly name plus .log.txt, the same name
                // WriteToLog builds inside the child. Deleting any old file keeps the replay from
                // picking up earlier lines.
                if (File.Exists(logfile))
                    File.Delete(logfile);

                // Create wrapper appdomain and python executor within it
                children = AppDomain.CreateDomain(childName, AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.SetupInformation);
                // The child reads this value through GetRootTempFolder; without it, the child
                // would fall back to the Config-based default folder.
                children.SetData("PythonExecutorRoot", logRootDir);
                var psType = typeof(PythonExecutor);
                var psInstance = (PythonExecutor)children.CreateInstanceAndUnwrap(psType.Assembly.FullName, psType.FullName);

                Log.Debug("Running script: " + filename);

                // Copy args to the remote instance, which changes the types of XmlDocuments to 
                // serialization helper which we can deserialize within the appdomain.
                // Make sure we get back an updated copy of the args, though
                var copyOfArgs = CopyArgs(childName, args);
                // Only copyOfArgs, with wrappers in place of documents, is passed across. The
                // Debug lines CopyArgs wrote under childName land in the child's log file and are
                // replayed below.
                result = psInstance.RunFile(filename, copyOfArgs);
                // Copy the args back to our side, copying back to the 
                // same document received from the appdomain
                // so we don't create yet another copy simply for the reply 
                // (since some of the callers are hard-coded to expect
                // the XmlDocuments to be the same in the reply, too).
                CopyArgs(childName, copyOfArgs, args);

                // Read the logfile and replay logging to this appdomain's log
                if (File.Exists(logfile))
                {
                    var lines = File.ReadAllLines(logfile);
                    foreach (var line in lines)
                    {
                        // Each line written by WriteToLog has three '|'-separated fields:
                        // timestamp, entry type and message. The type is parsed back into
                        // Log.EntryType and the message is rewritten with it. A line with any
                        // other field count, or with an unknown type, is reported through
                        // Log.Warning with its full text.
                        var tokens = line.Split(new char[] { '|' });
                        if (tokens.Length == 3)
                        {
                            Log.EntryType type;
                            if (Enum.TryParse<Log.EntryType>(tokens[1], out type))
                            {
                                Log.Write(type, tokens[2]);
                            }
                            else
                            {
                                Log.Warning("Unintelligible log line: " + line);
                            }
                        }
                        else
                        {
                            Log.Warning("Unintelligible log line: " + line);
                        }
                    }
                }
                Log.Debug("Script completed: " + filename);
            }
            catch (Exception ex)
            {
                // Any failure is logged at Debug and swallowed, so the caller gets null, or
                // whatever result had already been set before the failure.
                Log.Debug("Exception in RunScriptWithoutLeaking:" + ex);
            }
            finally
            {
                if (children != null)
                {
                    // Unloading in finally discards the child domain and the script state in it,
                    // even after a failure. GC.Collect follows to reclaim what the domain left
                    // behind.
                    AppDomain.Unload(children);
                    children = null;
                    GC.Collect();
                }
            }
            return result;
        }


        public object RunFile(string filename, object[] args)
        {
            object result = null;
            try
            {
                Debug(null, "In PythonExecutor, running " + filename + " in " + AppDomain.CurrentDomain.FriendlyName);
                using (PythonRunner py = new PythonRunner(filename))
                {
                    py.AddReference("System.Xml");
                    py.AddImportStatement("System.Xml.XmlDocument");

                    PythonContext ctx = new PythonContext();
                    var module = py.RunScript(ctx);
                    if (module != null)
                    {
                        // The script must define a top-level Run function, which is then invoked
                        // with the unpacked arguments.
                        var runFunc = module.GetVariable("Run") as IronPython.Runtime.PythonFunction;
                        if (runFunc != null)
                        {
                            // Turns the incoming wrappers back into XmlDocuments for the script.
                            // After the call, the documents, possibly changed, are written into
                            // the same wrapper objects in args.
                            var localArgs = CopyArgs(AppDomain.CurrentDomain.FriendlyName, args);
                            result = module.Engine.Operations.Invoke(runFunc, localArgs);
                            CopyArgs(AppDomain.CurrentDomain.FriendlyName, localArgs, args);

                            // Removes every variable from the module. ToList takes a snapshot
                            // first, so the removals do not alter the collection being enumerated.
                            foreach (string name in module.GetVariableNames().ToList()) module.RemoveVariable(name);
                        }
                        else
                        {
                            var error = string.Format("Evaluation of system status script {0} did not produce a Run function", filename);
                            Warning(null, error);
                            // Failures here are returned as a message string in place of a result,
                            // not thrown.
                            result = error;
                        }
                    }
                    else
                    {
                        var error = string.Format("Evaluation of system status script {0} failed", filename);
                        Warning(null, error);
                        result = error;
                    }

                    if (ctx.Props != null)
                        ctx.Props.Clear();
                }
            }
            catch(Exception ex)
            {
                var error = "Exception during evaluation of system status script " + filename;
                Error(null, error + "\n" + ex);
                result = error;
            }

            if (result == null)
            {
                Debug(null, "In PythonExecutor, done running " + filename + " result is null");
            }
            else
            {
                Debug(null, "In PythonExecutor, done running " + filename + " result is " + result.GetType().FullName + " = " + result.ToString());                
            }
            return result;
        }

        internal static void WriteToLog(Log.EntryType type, string appDomain, string msg)
        {
            var now = DateTime.Now;
            // Formats a timestamp down to milliseconds, followed by " | type | message"; a null
            // message becomes empty.
            var data = string.Format("{0:D4} {01:D2}/{02:D2} {03:D2}:{04:D2}:{05:D2}.{06:D3} | {7} | {8}",
                now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond,
                type, msg ?? ""
                );
            // With no name given, the current domain's friendly name is used, which in the child
            // is the childName the caller reads back.
            if (appDomain == null)
                appDomain = AppDomain.CurrentDomain.FriendlyName;
            var logFile = PythonExecutor.GetRootTempFolder() + "\\" + appDomain + ".log.txt";

            // Each line of a multi-line message is appended as its own entry, and empty lines are
            // dropped. The timestamp and type appear only on the first line.
            File.AppendAllLines(logFile, data.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        internal static void Debug(string appDomain, string msg)
        {
            WriteToLog(Log.EntryType.Debug, appDomain, msg);
        }

        internal static void Info(string appDomain, string msg)
        {
            WriteToLog(Log.EntryType.Info, appDomain, msg);
        }

        internal static void Warning(string appDomain, string msg)
        {
            WriteToLog(Log.EntryType.Warning, appDomain, msg);
        }

        internal static void Error(string appDomain, string msg)
        {
            WriteToLog(Log.EntryType.Error, appDomain, msg);
        }

        public static object[] CopyArgs(string appDomainName, object[] args, object[] copy = null)
        {
            // A null input yields the given copy, or an empty array when no copy is given.
            if (args == null)
            {
                return copy ?? new object[0];
            }

            // A copy of the wrong length is replaced, so existing wrappers or documents are reused
            // only when the lengths match.
            if (copy == null || copy.Length != args.Length)
            {
                copy = new object[args.Length];
            }

            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] is XmlDocument)
                {
                    XmlDocument document = (XmlDocument)args[i];
                    // Reuses the wrapper already in this slot, or else makes one named from the
                    // domain name and index. For example, args [doc, 5] with no copy yields
                    // [wrapper "0", 5].
                    var processor = copy[i] as PythonSerializedXmlDocument ?? new PythonSerializedXmlDocument(appDomainName, i.ToString());
                    processor.Serialize(document);
                    PythonExecutor.Debug(appDomainName, "Serialized XmlDocument to " + processor.Filename);
                    copy[i] = processor;
                }
                else if (args[i] is PythonSerializedXmlDocument)
                {
                    var processor = (PythonSerializedXmlDocument)args[i];
                    // Passes the document already in the copy slot, if any, to Deserialize. The
                    // caller relies on this to get results back in its original XmlDocuments.
                    var document = processor.Deserialize(copy[i] as XmlDocument);
                    PythonExecutor.Debug(appDomainName, "Deserialized XmlDocument from " + processor.Filename);
                    copy[i] = document;
                }
                else
                {
                    // Values of any other type are copied by reference.
                    copy[i] = args[i];
                }
            }
            return copy;
        }

        public static string GetRootTempFolder()
        {
            // Falls back to a PythonExecutor folder under Config.VolatileRoot when the domain has
            // no stored root, as in the calling domain.
            return (string)AppDomain.CurrentDomain.GetData("PythonExecutorRoot") ?? Path.Combine(Config.VolatileRoot, "PythonExecutor");
        }
    }
}
