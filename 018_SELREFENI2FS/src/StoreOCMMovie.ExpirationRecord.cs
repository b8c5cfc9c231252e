using System;
using System.Xml;
using SELREFEN.I2.Util.DataAccess;

namespace SELREFEN.I2.FS
{
    public static partial class StoreOCMMovie
    {
        /// <summary>
        /// Records in the data store which movie is in place and where (an OCMMovie record, kept
        /// for the time its descriptor gives).
        /// </summary>
        static void createMovieExpirationRecord(string movieId, string path)
        {
            var doc = new XmlDocument();
            XmlNode record = doc.AppendChild(doc.CreateElement("OCMMovie"));
            XmlProcessor.appendTextElement(record, "MovieId", movieId);
            XmlProcessor.appendTextElement(record, "File", path);
            XmlProcessor.appendTextElement(record, "procTm", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            new DataAccessLayer().Store(doc);
        }
    }
}
