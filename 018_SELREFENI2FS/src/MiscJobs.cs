/*
 * Registers a public site-queue job that loads an XML file from a caller-supplied path and returns
 * it as a document. Any exception while loading is caught and turned into a one-element Error
 * document, so the job returns an XmlDocument instead of throwing.
 */
namespace SELREFEN.I2.FS
{
  using System;
  using System.IO;
  using System.Xml;
  using SELREFEN.I2.JobFactory;
  using SELREFEN.Util.JobProcessor;
  using JobQueue = SELREFEN.I2.JobFactory.JobQueue;
  using Microsoft.FSharp.Core;

  public static class MiscJobs
  {
    [JobFactory(
      "xmlFileViewerJob",
      JobQueue.Site)]
    [JobFactorySummary(
      "XML File Viewer",
      "Dumps the contents of an XML file to the Remote Management screen.  QueueName is not required")]
    [JobFactorySecurity(JobSecurityLevel.Public)]
    public static XmlDocument xmlFileViewerJob(JobContext context,
                                                       [JobFuncParameter("Path of the XML file to open.", 0)] string path)
    {
      try
      {
        XmlDocument doc = new XmlDocument();
        // With no resolver, the load does not fetch external DTDs or entities that the file refers
        // to.
        doc.XmlResolver = null;
        doc.Load(path);
        return doc;
      }
      catch (Exception ex)
      {
        string ln = "Could not open " + path + ": " + ex.ToString();
        XmlDocument exceptionDoc = new XmlDocument();
        exceptionDoc.AppendChild(exceptionDoc.CreateElement("Error")).AppendChild(exceptionDoc.CreateTextNode(ln));
        return exceptionDoc;
      }
    }
  }
}
