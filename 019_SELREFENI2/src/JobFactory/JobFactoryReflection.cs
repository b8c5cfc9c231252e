/*
 * Builds an XML catalogue of job entry points found by reflection in a list of assemblies, for
 * display on a web page. Document loads each assembly and walks every type. It emits a job element
 * for each public method and each type carrying JobFactoryAttribute, provided that its security
 * level meets the requested minimum, that it is marked to appear on the web page, and that at
 * least one of its job names passes the optional filter. Helper methods read the security
 * attribute, test the filter, write the job and workRequest elements, and turn a parameter's
 * input-method text into attributes and option elements. The result has the shape assembly/name
 * plus assembly/jobs/job, with param children first and workRequest children after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using SELREFEN.I2.Util;


namespace SELREFEN.I2.JobFactory
{
    public class JobFactoryReflection
    {
        /// <summary>
        /// Convenience overload with no name filter and JobSecurityLevel.Admin as the minimum
        /// security level.
        /// </summary>
        public static XmlDocument Document(List<string> assemblyList)
        {
            return Document(assemblyList, null, JobSecurityLevel.Admin);
        }

        public static XmlDocument Document(List<string> assemblyList, string filter, JobSecurityLevel securityLevel)
        {
            Regex regEx = null;
            // A null or empty filter leaves regEx null, which the helpers treat as matching every
            // job name. Otherwise matching is case-insensitive and unanchored, so "alert" matches
            // "SendAlerts".
            if ((filter != null) && (filter.Length > 0))
            {
                regEx = new Regex(filter, RegexOptions.IgnoreCase);
            }

            List<Assembly> assemblies = new List<Assembly>();
            foreach (string name in assemblyList)
            {
                // Every path is loaded before the document is built, so one bad path throws before
                // any output exists.
                assemblies.Add(Assembly.LoadFile(name));
            }

            XmlDocument doc = new XmlDocument();
            {
                XmlElement assemblyNode = doc.CreateElement("assembly");
                doc.AppendChild(assemblyNode);

                // Add assembly name and file path to document
                {
                    XmlElement nameTag = doc.CreateElement("name");
                    // Only the first assembly names the document, so an empty list throws here.
                    // Jobs from all assemblies still go under the single jobs element.
                    nameTag.InnerText = assemblies[0].GetName().Name;
                    assemblyNode.AppendChild(nameTag);
                    nameTag.SetAttribute("path", assemblyList[0]);

                    // Add job and parameter elements
                    {
                        XmlElement jobsNode = doc.CreateElement("jobs");
                        assemblyNode.AppendChild(jobsNode);

                        foreach (Assembly workAssembly in assemblies)
                        {
                            // GetTypes throws if some type in the assembly cannot be loaded, and
                            // nothing here catches that.
                            Type[] types = workAssembly.GetTypes();
                            foreach (Type type in types)
                            {
                                MethodInfo[] methods = type.GetMethods();
                                foreach (MethodInfo method in methods)
                                {
                                    // Job attributes are looked up on the method without
                                    // inheritance. The cast works because
                                    // GetCustomAttributes(Type, bool) returns an array of the
                                    // requested attribute type.
                                    JobFactoryAttribute[] workRequests = (JobFactoryAttribute[])method.GetCustomAttributes(typeof(JobFactoryAttribute), false);
                                    if (workRequests.Length > 0)
                                    {
                                        JobFactorySummaryAttribute[] summaries = (JobFactorySummaryAttribute[])method.GetCustomAttributes(typeof(JobFactorySummaryAttribute), false);
                                        JobFactorySummaryAttribute summary = summaries.Length > 0 ? summaries[0] : null;
                                        // Security attributes, unlike the others, are looked up
                                        // with inheritance enabled.
                                        object[] secAttributes = method.GetCustomAttributes(typeof(JobFactorySecurityAttribute), true);
                                        int securityValue = GetSecurityLevel(secAttributes);
                                        // A member with no security attribute gets
                                        // JobSecurityLevel.None as its value and counts as shown
                                        // on the web page. It is kept only when its value is at
                                        // least the requested level.
                                        if ((securityValue >= (int)securityLevel) && AppearsOnWebPage(secAttributes))
                                        {
                                            bool anyMatch = CheckForMatches(regEx, workRequests);
                                            // Create job node
                                            if (anyMatch)
                                            {
                                                // The job node is appended to jobs before its
                                                // children exist, so params and work requests are
                                                // filled in place.
                                                XmlElement jobNode = AddJobNode(doc, jobsNode, securityValue, summary);

                                                // Add method parameters
                                                foreach (ParameterInfo parameter in method.GetParameters())
                                                {
                                                    // Each JobFuncParameterAttribute on a parameter
                                                    // yields its own param element, so a parameter with
                                                    // two such attributes appears twice.
                                                    foreach (JobFuncParameterAttribute jfparam in parameter.GetCustomAttributes(typeof(JobFuncParameterAttribute), true))
                                                    {
                                                        // Create parameter node
                                                        XmlElement paramNode = doc.CreateElement("param");
                                                        paramNode.InnerText = jfparam.Summary;
                                                        // The first letter is upper-cased so that method
                                                        // parameters read like property names, e.g. fileName
                                                        // becomes FileName.
                                                        paramNode.SetAttribute("name", char.ToUpper(parameter.Name[0]) + parameter.Name.Substring(1));
                                                        paramNode.SetAttribute("type", parameter.ParameterType.Name);
                                                        if (!string.IsNullOrWhiteSpace(jfparam.InputMethod))
                                                        {
                                                            // Input-method text can add an inputMethod attribute
                                                            // and option children; see
                                                            // ConfigureAlternateEntryMethod.
                                                            ConfigureAlternateEntryMethod(doc, paramNode, jfparam.InputMethod);
                                                        }

                                                        // PrependChild puts each param ahead of the earlier
                                                        // ones, so params end up in reverse order of
                                                        // discovery. All of them precede the workRequest
                                                        // elements appended later.
                                                        jobNode.PrependChild(paramNode);
                                                    }
                                                }

                                                // Lists only the work requests whose names pass the
                                                // filter; CheckForMatches has already guaranteed
                                                // there is at least one.
                                                AddWorkRequests(doc, jobNode, regEx, workRequests);
                                            }
                                        }
                                    }
                                } // foreach methods

                                // process job classes
                                {
                                    // The type's own attributes are checked after its methods, so
                                    // a type's method jobs come before its class job in the
                                    // output.
                                    JobFactoryAttribute[] workRequests = (JobFactoryAttribute[])type.GetCustomAttributes(typeof(JobFactoryAttribute), false);
                                    if (workRequests.Length > 0)
                                    {
                                        JobFactorySummaryAttribute[] summaries = (JobFactorySummaryAttribute[])type.GetCustomAttributes(typeof(JobFactorySummaryAttribute), false);
                                        JobFactorySummaryAttribute summary = summaries.Length > 0 ? summaries[0] : null;
                                        object[] secAttributes = type.GetCustomAttributes(typeof(JobFactorySecurityAttribute), true);
                                        int securityValue = GetSecurityLevel(secAttributes);
                                        if ((securityValue >= (int)securityLevel) && AppearsOnWebPage(secAttributes))
                                        {
                                            bool anyMatch = CheckForMatches(regEx, workRequests);
                                            // Create job node
                                            if (anyMatch)
                                            {
                                                XmlElement jobNode = AddJobNode(doc, jobsNode, securityValue, summary);

                                                // Add property parameters
                                                foreach (PropertyInfo prop in type.GetProperties())
                                                {
                                                    // Class jobs take their parameters from public
                                                    // properties tagged with
                                                    // JobFactoryParameterAttribute, not the
                                                    // method-parameter attribute, and use only the first
                                                    // such attribute. Property names are kept as written
                                                    // and no input method is applied. GetProperties has
                                                    // no fixed order, and PrependChild reverses whatever
                                                    // order it returns.
                                                    JobFactoryParameterAttribute[] jfparams = (JobFactoryParameterAttribute[])prop.GetCustomAttributes(typeof(JobFactoryParameterAttribute), true);
                                                    JobFactoryParameterAttribute jfparam = jfparams.Length > 0 ? jfparams[0] : null;
                                                    if (jfparam != null)
                                                    {
                                                        // Create parameter node
                                                        XmlElement paramNode = doc.CreateElement("param");
                                                        paramNode.InnerText = jfparam.Summary;
                                                        paramNode.SetAttribute("name", prop.Name);
                                                        paramNode.SetAttribute("type", prop.PropertyType.Name);

                                                        jobNode.PrependChild(paramNode);
                                                    }
                                                }

                                                AddWorkRequests(doc, jobNode, regEx, workRequests);
                                            }
                                        }
                                    }
                                }
                            } // foreach classes
                        }
                        return doc;
                    } // jobs
                }  // name
            }   //assembly
        }

        /// <summary>
        /// Reads only the first security attribute. The cast relies on objs coming from
        /// GetCustomAttributes with typeof(JobFactorySecurityAttribute); an array of any other
        /// element type would throw.
        /// </summary>
        private static int GetSecurityLevel(object[] objs)
        {
            JobFactorySecurityAttribute[] jfsecs = (JobFactorySecurityAttribute[])objs;
            JobFactorySecurityAttribute jfsec = jfsecs.Length > 0 ? jfsecs[0] : null;
            if (jfsec == null) return (int)JobSecurityLevel.None;
            else return (int)jfsec.Security;
        }

        /// <summary>
        /// Same first-attribute rule as GetSecurityLevel; without an attribute the job is shown.
        /// </summary>
        private static bool AppearsOnWebPage(object[] objs)
        {
            JobFactorySecurityAttribute[] jfsecs = (JobFactorySecurityAttribute[])objs;
            JobFactorySecurityAttribute jfsec = jfsecs.Length > 0 ? jfsecs[0] : null;
            if (jfsec == null) return true;
            else return jfsec.AppearsOnWebPage;
        }

        /// <summary>
        /// True when no filter is set or at least one work request's JobName matches. It is false
        /// for an empty array, though callers only pass non-empty ones.
        /// </summary>
        private static bool CheckForMatches(Regex regEx, JobFactoryAttribute[] workRequests)
        {
            bool match = false;
            foreach (JobFactoryAttribute workRequest in workRequests)
            {
                if ((regEx == null) || regEx.IsMatch(workRequest.JobName))
                {
                    match = true;
                    break;
                }
            }

            return match;
        }

        private static XmlElement AddJobNode(XmlDocument doc, XmlElement jobsNode, int securityValue, JobFactorySummaryAttribute summary)
        {
            // security is always written. name and summary are written only when a summary
            // attribute exists, and category only when it is also not Undefined.
            XmlElement jobNode = doc.CreateElement("job");
            jobNode.SetAttribute("security", securityValue.ToString());
            if (summary != null)
            {
                jobNode.SetAttribute("name", summary.DisplayName);
                jobNode.SetAttribute("summary", summary.Summary);
                if (summary.JobCategory != JobCategory.Undefined)
                {
                    jobNode.SetAttribute("category", summary.JobCategory.ToString());
                }
            }

            jobsNode.AppendChild(jobNode);
            return jobNode;
        }

        private static void AddWorkRequests(XmlDocument doc, XmlElement jobNode, Regex regEx, JobFactoryAttribute[] workRequests)
        {
            // Add work requests to job node
            foreach (JobFactoryAttribute workRequest in workRequests)
            {
                // Same test as CheckForMatches, so a job with names SendAlerts and Purge filtered
                // by "alert" lists only SendAlerts.
                if ((regEx == null) || regEx.IsMatch(workRequest.JobName))
                {
                    XmlElement workReqNode = doc.CreateElement("workRequest");
                    workReqNode.SetAttribute("name", workRequest.JobName);
                    workReqNode.SetAttribute("queue", workRequest.JobQueue.ToString());

                    jobNode.AppendChild(workReqNode);
                }
            }
        }

        /// <summary>
        /// Interprets inputMethod in three forms. SELECTFILE:dirs:filters:subdir has a
        /// case-insensitive keyword and lists split on ';'; it lists files in directories under the
        /// application base directory and is rewritten into the select form. select:opt;opt adds
        /// one option element per entry. Anything else is copied verbatim into the inputMethod
        /// attribute, which is also the fallback on any exception.
        /// </summary>
        private static void ConfigureAlternateEntryMethod(XmlDocument doc, XmlElement paramNode, string inputMethod)
        {
            try
            {
                // With no colon, method has one element, so neither select branch runs and the raw
                // text is used.
                string[] method = inputMethod.Split(':');
                if ((method[0].ToUpper() == "SELECTFILE") && (method.Length > 1))
                {
                    paramNode.SetAttribute("inputMethod", "select");
                    string[] files = method[1].Split(';');
                    string[] filters = (method.Length > 2) ? method[2].Split(';') : null;

                    // Default prefix for option values when no fourth part is given.
                    string streamingDir = @".\";
                    if ((method.Length > 3) && (!string.IsNullOrWhiteSpace(method[3])))
                    {
                        string xmlRef = method[3].Trim();

                        if (!xmlRef.EndsWith(@"\"))
                        {
                            xmlRef = xmlRef + @"\";
                        }

                        // Normalises the subdirectory to start with .\ and end with \, e.g. media
                        // becomes .\media\, and .\media becomes .\media\ once the trailing
                        // backslash is added.
                        streamingDir = xmlRef.StartsWith(@".\") ? xmlRef : @".\" + xmlRef;
                    }

                    List<string> fileList = new List<string>();
                    foreach (string f in files)
                    {
                        if (!string.IsNullOrWhiteSpace(f))
                        {
                            // Path.Combine returns f itself when f is rooted. Entries that are not
                            // existing directories are skipped without error.
                            string filespec = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f.Trim());
                            if (Directory.Exists(filespec))
                            {
                                if (filters == null)
                                {
                                    // With no filter list, every file in the directory is taken.
                                    // With filters, each pattern is searched separately, so a file
                                    // matching two patterns is listed twice.
                                    fileList.AddRange(Directory.GetFiles(filespec));
                                }
                                else
                                {
                                    foreach (string filter in filters)
                                    {
                                        if (!string.IsNullOrWhiteSpace(filter))
                                        {
                                            fileList.AddRange(Directory.GetFiles(filespec, filter.Trim()));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    StringBuilder optionString = new StringBuilder();
                    foreach (string file in fileList)
                    {
                        // cycle through the file names
                        string shortFileName = Path.GetFileName(file);
                        string shortFileNameWithoutExtension = Path.GetFileNameWithoutExtension(shortFileName);
                        string extension = Path.GetExtension(shortFileName).ToUpper();

                        if ((extension == ".BAT") || (extension == ".PS1"))
                        {
                            // look for a REM statement on first line of file
                            var line1File = File.OpenText(file);
                            try
                            {
                                string firstLine = line1File.ReadLine();
                                if ((firstLine != null) && firstLine.StartsWith("REM", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Skips "REM" and the character after it, e.g. "REM Nightly
                                    // purge" gives the label Nightly purge. A bare REM leaves an
                                    // empty string, and the file name is kept.
                                    string rem = firstLine.Substring(Math.Min(4, firstLine.Length)).Trim();
                                    if (rem.Length > 0)
                                    {
                                        shortFileNameWithoutExtension = rem;
                                    }
                                }
                            }
                            finally
                            {
                                if (line1File != null)
                                {
                                    line1File.Dispose();
                                }
                            }
                        }

                        if (optionString.Length > 0)
                        {
                            optionString.Append(";");
                        }

                        // Each entry is label=prefix plus file name, e.g. purge=.\media\purge.bat.
                        // Entries are joined with ';' so that the SELECT branch below can parse
                        // them.
                        optionString.Append(shortFileNameWithoutExtension).Append("=").Append(streamingDir + shortFileName);
                    }

                    // Replacing method makes the SELECT branch build the option elements from the
                    // generated list.
                    method = new string[] { "select", optionString.ToString() };
                }

                if ((method[0].ToUpper() == "SELECT") && (method.Length > 1))
                {
                    paramNode.SetAttribute("inputMethod", "select");
                    string[] options = method[1].Split(';');
                    foreach (string option in options)
                    {
                        if (!String.IsNullOrWhiteSpace(option))
                        {
                            // Only the first '=' splits, so a=b=c gives text a and value b=c.
                            // Without '=', the whole entry serves as both text and value.
                            int equalPos = option.IndexOf('=');

                            // Add option to param node
                            XmlElement optionNode = doc.CreateElement("option");
                            if (equalPos < 0)
                            {
                                optionNode.SetAttribute("text", option);
                                optionNode.SetAttribute("value", option);
                            }
                            else
                            {
                                optionNode.SetAttribute("text", option.Substring(0, equalPos));
                                optionNode.SetAttribute("value", option.Substring(equalPos + 1));
                            }

                            paramNode.AppendChild(optionNode);
                        }
                    }
                }
                else
                {
                    paramNode.SetAttribute("inputMethod", inputMethod);
                }
            }
            catch (Exception)
            {
                // if we failed to process even the most simple, we will just put the input directly
                paramNode.SetAttribute("inputMethod", inputMethod);
            }
        }
    }
}
