/*
 * Builds response objects that pair a ResponseCode, a MediaType and a data Stream, with fields
 * that cannot change after construction. Factory methods fill a MemoryStream from a string, an
 * XSLT transformation or a whole file, then rewind it to position 0 so a reader starts at the
 * first byte. returnFile(path) picks the type from the file extension, or else from urlmon's
 * FindMimeFromData, whose MIME string is mapped back to a MediaType. The static Error, NotFound
 * and Success instances have a null stream and are shared by all callers.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using SELREFEN.Util;
using System.Runtime.InteropServices;


namespace SELREFEN.SE.Util.Web
{
    public class Response
    {
        private readonly ResponseCode result;
        private readonly MediaType type;
        /// <summary>
        /// This is null in the three shared instances; the factory methods set it to a MemoryStream
        /// rewound to 0.
        /// </summary>
        private readonly Stream data;

        /// <summary>
        /// Called with the path as the URL and no data buffer (cbSize 0); on a return of 0,
        /// ppwzMimeOut holds a COM-allocated string that the caller must free with FreeCoTaskMem.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 FindMimeFromData(
            UInt32 pBC,
            [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)] 
            byte[] pBuffer,
            UInt32 cbSize,
            [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
            UInt32 dwMimeFlags,
            out IntPtr ppwzMimeOut,
            UInt32 dwReserved
            );

        /// <summary>
        /// Created once when the type is initialised, so every read of Error returns the same
        /// object, carrying only the code.
        /// </summary>
        private static Response error = new Response(ResponseCode.Error, MediaType.Text, null);

        public static Response Error
        {
            get { return error; }
        }

        private static Response notFound = new Response(ResponseCode.NotFound, MediaType.Text, null);

        public static Response NotFound
        {
            get { return notFound; }
        }

        private static Response success = new Response(ResponseCode.Success, MediaType.Text, null);

        public static Response Success
        {
            get { return success; }
        }

        public Response(ResponseCode result, MediaType type, Stream data)
        {
            this.result = result;
            this.type = type;
            this.data = data;
        }

        public ResponseCode Result
        {
            get { return result; }
        }

        public MediaType Type
        {
            get { return type; }
        }

        public Stream Data
        {
            get { return data; }
        }
        /// <summary>
        /// A quick convenience function.
        /// </summary>
        /// <param name="xsltStream">The XSLT stream to be used.</param>
        /// <param name="xmlInput">A node-producer - often just an XML-Document.</param>
        /// <returns>Response object that can be passed to WebServer.</returns>
        public static Response returnTransformedXml(Stream xsltStream, IXPathNavigable xmlInput, MediaType type)
        {
            XslCompiledTransform xmlCompiledTrans = new XslCompiledTransform();
            // A null resolver on the reader keeps external resources from being fetched while the
            // stylesheet is parsed; XsltSettings(false, true) turns off document() and turns on
            // embedded script, while the XmlUrlResolver resolves xsl:import and xsl:include.
            xmlCompiledTrans.Load(new XmlTextReader(xsltStream) { XmlResolver = null }, new XsltSettings(false, true), new XmlUrlResolver());
            MemoryStream ms = new MemoryStream();
            XmlTextWriter xmlw = new XmlTextWriter(ms, Encoding.UTF8);
            xmlCompiledTrans.Transform(xmlInput, xmlw);
            // The writer is flushed but not closed, because closing it would also close ms before
            // the Response reads it.
            xmlw.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return new Response(ResponseCode.Success, type, ms);
        }

        public static Response returnString(string value)
        {
            return returnString(value, MediaType.Text);
        }

        public static Response returnString(string value, MediaType type)
        {
            // Encoding.UTF8 makes the StreamWriter write a three-byte byte-order mark first, so
            // "hi" becomes 5 bytes of data.
            MemoryStream ms = new MemoryStream();
            TextWriter tw = new StreamWriter(ms, Encoding.UTF8);
            tw.Write(value);
            // The flush moves buffered text into ms; the writer is left open, because disposing it
            // would close ms.
            tw.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return new Response(ResponseCode.Success, type, ms);
        }

        public static Response returnFile(string path, MediaType type)
        {
            // A missing file yields null rather than the shared NotFound instance, so callers must
            // check for null.
            if (!File.Exists(path))
                return null;
            // FileShare.ReadWrite allows reading a file that others hold open for writing; the
            // whole file is copied into memory so the handle is released when the using block
            // ends.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                MemoryStream ms = new MemoryStream((int)fs.Length);
                Toolbox.CopyStream(fs, ms);
                ms.Seek(0, SeekOrigin.Begin);
                return new Response(ResponseCode.Success, type, ms);
            }
        }

        public static Response returnFile(string path)
        {
            MediaType type = DetermineType(path);
            return returnFile(path, type);
        }

        /// <summary>
        /// Determines the type based on the file property.
        /// </summary>
        private static MediaType DetermineType(string path)
        {
            // GetExtension keeps the leading dot, and the match is case-sensitive, so "PAGE.HTML"
            // falls to the default branch and its type comes from FindMimeFromData.
            string extension = Path.GetExtension(path);
            switch (extension)
            {
                case ".htm": return MediaType.Html;
                case ".html": return MediaType.Html;
                case ".txt": return MediaType.Text;
                case ".jpg": return MediaType.Jpeg;
                case ".jpeg": return MediaType.Jpeg;
                case ".png": return MediaType.Png;
                case ".xml": return MediaType.Xml;
                case ".css": return MediaType.CSS;
                default:
                    {
                        // A path that does not exist skips the lookup and ends as Unknown.
                        if(File.Exists(path))
                        {
                            IntPtr mimetype;
                            if (FindMimeFromData(0, path, null, 0, null, 0, out mimetype, 0) == 0)
                            {
                                IntPtr mimeTypePtr = mimetype;
                                string mimeType = Marshal.PtrToStringUni(mimeTypePtr);
                                // The native string is freed only after PtrToStringUni has copied
                                // it into a managed string.
                                Marshal.FreeCoTaskMem(mimeTypePtr);
                                return MediaTypeEnum(mimeType);
                            }
                        }
                        break;
                    }
            }
            return MediaType.Unknown;
        }

        /// <summary>
        /// Both the legacy names (image/pjpeg, image/x-png) and the standard names map to the same
        /// value; any other string, including null, gives Unknown.
        /// </summary>
        private static MediaType MediaTypeEnum(string type)
        {
            switch (type)
            {
                case "text/html": return MediaType.Html;
                case "text/plain": return MediaType.Text;
                case "text/xml": return MediaType.Xml;
                case "text/css": return MediaType.CSS;
                case "image/pjpeg": return MediaType.Jpeg;
                case "image/jpeg": return MediaType.Jpeg;
                case "image/x-png": return MediaType.Png;
                case "image/png": return MediaType.Png;
                default: return MediaType.Unknown;
            }
        }
    }
}
