/*
 * Base for I2 jobs. Init records the context's work request and exposes it as a job attribute, and
 * SetResult writes the outcome to the optional output file named by _OutFile.
 */
using SELREFEN.I2.Util;
using SELREFEN.I2.Util.DataAccess;
using SELREFEN.Util;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.Jobs;

namespace SELREFEN.I2.Jobs
{
    public abstract class Job : PropertyParamsJob
    {
        private string workReq;
        private string outFile;

        public string _OutFile
        {
            get
            {
                return this.outFile;
            }

            set
            {
                this.outFile = value;
            }
        }

        public string WorkRequest
        {
            get
            {
                return this.workReq;
            }
        }

        public override void Init(JobContext context)
        {
            base.Init(context);

            this.workReq = context.WorkRequest;
            this.SetAttribute("WorkRequest", this.workReq);
        }

        protected void SetResult(bool success)
        {
            // Without an output file, both overloads do nothing. With one, the file is overwritten
            // with True or False in ASCII, or with indented UTF-8 XML.
            if (this.outFile == null) return;

            using (System.IO.StreamWriter outWriter = new System.IO.StreamWriter(this.outFile,
                false, System.Text.Encoding.ASCII))
            {
                outWriter.WriteLine(success.ToString());
            }
        }

        protected void SetResult(System.Xml.XmlDocument doc)
        {
            if (this.outFile == null) return;

            using (System.Xml.XmlTextWriter outWriter = new System.Xml.XmlTextWriter(this.outFile, System.Text.Encoding.UTF8))
            {
                outWriter.Formatting = System.Xml.Formatting.Indented;
                doc.WriteTo(outWriter);
            }
        }
    }
}
