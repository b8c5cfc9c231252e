/*
 * Base classes for jobs that work on a file and for jobs that report a remote command's result.
 * FileJob carries the file path as a job parameter and deletes that file when the job is disposed,
 * unless it was built with disposeFile false. CommandJob adds an optional CommandId. Subclasses
 * call CompleteCommand when done, which logs the outcome and POSTs the response XML to a URL built
 * from CommandConfig.xml.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.SE.Util;
using SELREFEN.Util;
using SELREFEN.Util.Logging;
using SELREFEN.I2.JobFactory;

namespace SELREFEN.I2.Jobs
{
    public abstract class FileJob : Job
    {
        private bool disposeFile;

        public FileJob()
            : this(true)
        {
        }

        public FileJob(bool disposeFile)
        {
            this.disposeFile = disposeFile;
        }

        [JobFactoryParameter("Path of the file to process.")]
        public String File
        {
            get;
            set;
        }

        protected override void DisposeManaged()
        {
           // The file is removed before the base class disposes its own resources.
           DeleteFile();
           base.DisposeManaged();
        }

        protected void DeleteFile()
        {
            string dispose = File;

            // File is cleared before deleting, so a second call returns early even if the first
            // Delete threw.
            File = null;
            if (String.IsNullOrEmpty(dispose)) return;

            if (this.disposeFile)
            {
                Log.Debug("disposing of file '{0}'", dispose);
                System.IO.File.Delete(dispose);
            }
            else
            {
                Log.Debug("NOT disposing of file '{0}'", dispose);
            }
        }
    }

    public abstract class CommandJob : FileJob
    {
        public string CommandId { get; set; }

        public override void Run(SELREFEN.Util.JobProcessor.JobContext context)
        {
            base.Run(context);

            if (!String.IsNullOrEmpty(this.CommandId))
            {
                Log.Info("Execute command '{0}'", this.CommandId);
            }
        }

        protected void CompleteCommand(bool success, XmlDocument response)
        {
            // Jobs run without a CommandId send nothing.
            if (String.IsNullOrEmpty(this.CommandId)) return;

            if (!success)
            {
                Log.Info("Command '{0}' Executed With Errors", this.CommandId);
            }
            else
            {
                Log.Info("Command '{0}' Executed Successfully", this.CommandId);
            }

            SendResponse(success, response);
        }

        private void SendResponse(bool success, XmlDocument response)
        {
            DataAccessLayer dal = new DataAccessLayer();
            // The headend lookup sits outside the try, so a failure here reaches the caller
            // instead of only being logged.
            XmlDocument systemDoc = dal.Get("system", "system");
            String headendId = XmlUtil.GetNodeValue(systemDoc.SelectSingleNode("system/headendId"));

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(System.IO.Path.Combine(Config.ManagedConfigRoot, "CommandConfig.xml"));
                
                String responseURL = XmlUtil.GetNodeValue(doc.SelectSingleNode("CommandConfig/ResponseURL"));

                // Fills the three placeholders in the configured URL, e.g. a template ending
                // /{commandId}/{result} with CommandId 42 and success true becomes /42/true. Other
                // text is left as it is.
                responseURL = Regex.Replace(responseURL, "(?:{headendId}|{commandId}|{result})", 
                    delegate(Match match)
                    {
                        string v = String.Empty;
                        switch (match.ToString())
                        {
                            case "{headendId}":
                                v = headendId;
                                break;

                            case "{commandId}":
                                v = this.CommandId;
                                break;

                            case "{result}":
                                v = success.ToString().ToLower();
                                break;
                        }

                        return v;
                    }
                    );

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(responseURL);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/plain";
                // A null response posts an empty body; otherwise the body is the document's
                // OuterXml in UTF-8, labelled text/plain.
                byte[] data = Encoding.UTF8.GetBytes(response != null ? response.OuterXml : String.Empty);
                Stream requestStream = webRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();
                // Failures while sending are only logged. The response object is closed once received.
                webRequest.GetResponse().Close();
            }

            catch (Exception e)
            {
                Log.Error("Error sending response for command '{0}'\n{1}", this.CommandId, e.ToString());
            }
        }
    }
}
