/*
 * Runs a static method found by reflection as a job. Run builds an argument array from the
 * JobContext followed by each declared parameter, converted from the context's string Parameters,
 * and invokes the method. A scalar or XmlDocument result is written to the file named by the
 * _OutFile parameter. On failure the exception text goes to the same file before the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using System.Xml;


using SELREFEN.Util.JobProcessor.JobFactories;
using SELREFEN.Util.Logging;

namespace SELREFEN.Util.JobProcessor.Jobs {

	public sealed class FuncJob : AbstractJob{
		#region boiler plate code

		private MethodInfo minfo;
		private List<JobFuncFactory.FunctionParamDef> paramDefs;

		public FuncJob(MethodInfo minfo, List<JobFuncFactory.FunctionParamDef> paramDefs) {
			this.minfo = minfo;
			this.paramDefs = paramDefs;
		}

        public override void Init(JobContext context)
        {
            SetAttribute("WorkRequest", context.WorkRequest);
        }

		public override void Run(JobContext context) {
			try {
				base.Run(context);

				// build arguments & invoke the method.
				int count = paramDefs.Count + 1;
				// Argument order must match the method signature: the context first, then
				// paramDefs in list order.
				object[] args = new object[count]; // allow an extra parameter for context
				args[0] = context;
				for(int i = 1; i < count; i++){
					args[i] = GetParamValue(context, paramDefs[i - 1]);
				}
				// Invoking with a null target only works for a static method, and its return value
				// goes to ProcessResult.
				ProcessResult(context, minfo.Invoke(null, args));
			} catch(Exception e) {
				string message;
				// Reflection wraps exceptions thrown by the invoked method, so the inner exception
				// carries the method's own message and stack trace.
				if(e.InnerException != null) {
					message = "Exception: " + e.InnerException.Message + "\r\n" + e.InnerException.StackTrace;
				} else {
					message = "Exception: " + e.Message + "\r\n" + e.StackTrace;
				}
				ProcessResult(context, message);
				throw;
			}
		}

		private void ProcessResult(JobContext context, object result) {
			// write the result of the run to a file.
			if (result != null &&
				context.Parameters.ContainsKey("_OutFile") &&
				!string.IsNullOrEmpty(context.Parameters["_OutFile"])) {
				var outFileName = context.Parameters["_OutFile"];
				// Matches on the simple type name, so DateTime and any other type fall to the
				// default branch, which only logs and writes no file.
				switch (result.GetType().Name) {
					case "String":
					case "Int32":
					case "UInt64":
					case "Boolean":
					case "Single":
					case "Double":
						using (var output = new StreamWriter(outFileName)) {
							output.Write(result);
						}
						break;
					case "XmlDocument":
						var doc = (XmlDocument)result;
						using (var output = new XmlTextWriter(outFileName, Encoding.UTF8)) {
							output.Formatting = Formatting.Indented;
							doc.WriteTo(output);
						}
						break;
					default:
						Log.Info("FuncJob - Unsupported result type {0}", result.GetType().Name);
						break;
				}
			}
		}

	    private object GetParamValue(JobContext context, JobFuncFactory.FunctionParamDef paramDef) {
		    object retVal = null;
            if (context.Parameters.ContainsKey(paramDef.name))
            {
		        // Values are converted with Convert, so text that does not parse, such as "abc"
		        // for Int32, throws, and Run records that in the output file.
		        switch (paramDef.type.Name) {
		            case "String":
		                retVal = context.Parameters[paramDef.name];
		                break;
		            case "Boolean":
		                retVal = Convert.ToBoolean(context.Parameters[paramDef.name]);
		                break;
		            case "Int32":
		                retVal = Convert.ToInt32(context.Parameters[paramDef.name]);
		                break;
		            case "UInt64":
		                retVal = Convert.ToUInt64(context.Parameters[paramDef.name]);
		                break;
		            case "Single":
		                retVal = Convert.ToSingle(context.Parameters[paramDef.name]);
		                break;
		            case "Double":
		                retVal = Convert.ToDouble(context.Parameters[paramDef.name]);
		                break;
		            case "DateTime":
		                retVal = Convert.ToDateTime(context.Parameters[paramDef.name]);
		                break;
		            default:
		                Log.Info("Unsupported parameter type {0}", paramDef.type.Name);
		                throw new Exception("Unsupported Parameter Type");
		        }
		    }
		    else
		    {
                // An absent parameter takes the definition's default with no conversion.
                retVal = paramDef.dflt;
		    }
		    return retVal;
	    }

	    #endregion
	}
}
