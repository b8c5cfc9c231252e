/*
 * Maps each MediaType value to its MIME string, the reverse of Response.MediaTypeEnum for the six
 * named types.
 */
using SELREFEN.SE.Util;

namespace SELREFEN.SE.Util.Web
{
    public class HeaderHelper
    {
        public static string MediaTypeString(MediaType type)
        {
            switch (type) {
                case MediaType.Html: return "text/html";
                case MediaType.Text: return "text/plain";
                case MediaType.Xml: return "text/xml";
                case MediaType.CSS: return "text/css";
                case MediaType.Jpeg: return "image/jpeg";
                case MediaType.Png: return "image/png";
                // Unknown and any other value fall back to the generic binary type, so every
                // MediaType yields a MIME string.
                default: return "application/octet-stream";
            }
        }
    }
}
