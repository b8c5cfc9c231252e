/*
 * Exercises several SE utilities end to end against temp folders and loopback ports. It zips and
 * unzips a directory tree two ways, validates XML against a schema and applies an XSLT that takes
 * a parameter, and serves files and application replies over HTTP through two server types. It
 * also writes a back-channel event file and checks Mercator map translation and cut sizing. Each
 * test builds its own folder through NewDir, so tests share no files. EventLogger.EventFolder is
 * static, so the event test changes it for the whole process. Both servers are stopped in finally
 * blocks, so they stop even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using SELREFEN.SE.Util;
using SELREFEN.SE.Util.BackChannelEvents;
using SELREFEN.SE.Util.MapTools;
using SELREFEN.SE.Util.Web;
using SELREFEN.SE.Util.Web.Applications;
using SELREFEN.SE.Util.Zip;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.SEUtil
{
    public class SEUtilTests
    {
        /// <summary>
        /// Path.GetRandomFileName gives a new name on each call, so each caller gets its own empty
        /// folder under the temp path; the folders are not removed afterward.
        /// </summary>
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "seutil-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ZipAndUnzipKeepTheTree()
        {
            // The nested "sub" folder makes the round trip check that relative directory paths
            // survive, not only top-level files.
            string dir = NewDir(), src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "beta");
            string zip = Path.Combine(dir, "t.zip");
            SETools.ZipDirectory(zip, src);

            // Unzip takes the destination folder first and the archive second, the reverse of
            // ZipDirectory's (archive, source) order.
            SETools.Unzip(Path.Combine(dir, "out1"), zip);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "out1", "sub", "b.txt")));

            // The same archive is read a second time through ZipUtility, which the using block
            // disposes; checking a.txt here and sub/b.txt above covers both a root entry and a
            // nested one.
            using (var z = new ZipUtility(zip))
            {
                z.ExtractAll(Path.Combine(dir, "out2"));
            }
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "out2", "a.txt")));
        }

        [Fact]
        public void XmlIsValidatedAgainstItsSchemaAndTranslated()
        {
            string dir = NewDir();
            // The schema requires attribute n to be an xs:int, so good.xml (n='4') passes and
            // bad.xml (n='four') fails.
            File.WriteAllText(Path.Combine(dir, "t.xsd"), @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>
  <xs:element name='t'><xs:complexType><xs:attribute name='n' type='xs:int' use='required'/></xs:complexType></xs:element></xs:schema>");
            File.WriteAllText(Path.Combine(dir, "good.xml"), "<t n='4'/>");
            File.WriteAllText(Path.Combine(dir, "bad.xml"), "<t n='four'/>");
            File.WriteAllText(Path.Combine(dir, "t.xsl"), @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:param name='factor'/><xsl:template match='/t'><r v='{@n * $factor}'/></xsl:template></xsl:stylesheet>");

            XmlDocument doc = SETools.LoadXmlDocument(Path.Combine(dir, "good.xml"), Path.Combine(dir, "t.xsd"));
            // A schema failure comes out of LoadXmlDocument as an XmlSchemaValidationException.
            Assert.Throws<XmlSchemaValidationException>(() => SETools.LoadXmlDocument(Path.Combine(dir, "bad.xml"), Path.Combine(dir, "t.xsd")));

            var args = new XsltArgumentList();
            // The empty namespace URI matches the unprefixed xsl:param; with factor 3 and n = 4
            // the stylesheet writes v = 12.
            args.AddParam("factor", "", 3);
            XmlDocument result = SETools.TranslateXmlDocument(doc, Path.Combine(dir, "t.xsl"), args);
            Assert.Equal("12", result.DocumentElement.GetAttribute("v"));
        }

        [Fact]
        public void RawServerAnswersAGetFromItsFiles()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "page.html"), "<p>hello</p>");
            int port = InstallTree.FreePort();
            var server = new Server(port);
            // A request for a file missing from dir gets 404; WebClient raises that as a
            // WebException, and the test casts its Response to read the status.
            server.AddApplication(new FileWebApplication(dir));
            server.Start();
            try
            {
                using (var web = new WebClient())
                {
                    Assert.Equal("<p>hello</p>", web.DownloadString($"http://127.0.0.1:{port}/page.html"));
                    var e = Assert.Throws<WebException>(() => web.DownloadString($"http://127.0.0.1:{port}/none.html"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
                }
            }
            finally { server.Stop(); }
        }

        /// <summary>
        /// Answers only the path "echo", returning its "say" query value as text; any other path
        /// gets null, which the listener test shows becomes a 404.
        /// </summary>
        private class EchoApplication : IApplication
        {
            public Response HandleRequest(Request request) =>
                request.Path == "echo" ? Response.returnString(request.Parameters["say"], MediaType.Text) : null;
        }

        [Fact]
        public void HttpListenerTaskAnswersAndLimitsRequests()
        {
            int port = InstallTree.FreePort();
            // The test shows the limit of 2 within one minute: the echo and the 404 both count, so
            // the third request is refused.
            var task = new HttpListenerTask(port, true, 2, TimeSpan.FromMinutes(1));
            task.AddApplication(new EchoApplication());
            task.Start();
            try
            {
                using (var web = new WebClient())
                {
                    Assert.Equal("hi", web.DownloadString($"http://127.0.0.1:{port}/echo?say=hi"));
                    var e = Assert.Throws<WebException>(() => web.DownloadString($"http://127.0.0.1:{port}/other"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
                    // The refusal arrives as the body "Access Denied" with a success status, since
                    // DownloadString does not throw here.
                    Assert.Equal("Access Denied", web.DownloadString($"http://127.0.0.1:{port}/echo?say=again"));
                }
            }
            finally { task.Stop(); }
        }

        [Fact]
        public void EventLoggerWritesTheEventFile()
        {
            string dir = NewDir();
            // EventFolder is static, so every later LogEvent in the process writes here until it
            // is set again.
            EventLogger.EventFolder = dir;
            EventLogger.LogEvent(new PlaylistWindowGenEndEvent("w1", "theme.xml", true));
            var doc = new XmlDocument();
            // Single asserts that one event produced exactly one file in the new folder.
            doc.Load(Directory.GetFiles(dir).Single());
            Assert.Equal("playlist-window-gen-end", doc.DocumentElement.GetAttribute("type"));
            Assert.Equal("w1", doc.DocumentElement.GetAttribute("window"));
            // The bool success is written in its ToString form, "True".
            Assert.Equal("True", doc.DocumentElement.GetAttribute("success"));
        }

        [Fact]
        public void MercatorCutAndTranslationRoundTrip()
        {
            // The map box runs from longitude -130 to -60 and latitude 20 to 55, mapped onto 1400
            // by 900 pixels with the lower-left corner at pixel 0,0.
            var translation = new MercatorMapTranslation(new MapPoint(-130, 20), new MapPoint(-60, 55), new MapPoint(0, 0),
                new PixelPoint(0, 0), new PixelPoint(1400, 900));
            var lowerLeft = translation.MapToPixel(new MapPoint(-130, 20));
            Assert.Equal(0, lowerLeft.X, 6);
            Assert.Equal(0, lowerLeft.Y, 6);
            // Longitude -60 at the bottom latitude lands on the right edge, X = 1400.
            Assert.Equal(1400, translation.MapToPixel(new MapPoint(-60, 20)).X, 6);
            // Mapping an inner point to pixels and back must return it to 6 decimals, so
            // PixelToMap has to invert MapToPixel.
            var back = translation.PixelToMap(translation.MapToPixel(new MapPoint(-84.4, 33.7)));
            Assert.Equal(-84.4, back.Longitude, 6);
            Assert.Equal(33.7, back.Latitude, 6);

            // The next check shows the 500 is kilometres: the cut's longitude span, converted to
            // metres at latitude 33.7, is 500000.
            var cut = MapTool.PerformCut("Mercator", new MapPoint(-84.4, 33.7), 500, 16.0 / 9);
            Assert.Equal(500000, MapTool.LongDegreesToMeters(33.7, cut.UpperRight.Longitude - cut.LowerLeft.Longitude), 3);
            var ll = translation.MapToPixel(cut.LowerLeft);
            var ur = translation.MapToPixel(cut.UpperRight);
            // The cut's projected pixel width over its height is 16/9, so the aspect ratio holds
            // in projected space, not in degrees.
            Assert.Equal(16.0 / 9, (ur.X - ll.X) / (ur.Y - ll.Y), 6);
            // PerformCut rejects the projection name "Lambert" with an ArgumentException.
            Assert.Throws<ArgumentException>(() => MapTool.PerformCut("Lambert", new MapPoint(0, 0), 1, 1));
        }
    }
}
