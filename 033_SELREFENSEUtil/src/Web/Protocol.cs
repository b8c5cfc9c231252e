/*
 * Media types and status codes for responses; each ResponseCode value equals its HTTP status
 * number.
 */
namespace SELREFEN.SE.Util.Web
{
    public enum MediaType
    {
        Html,
        Text,
        Xml,
        Jpeg,
        Png,
        CSS,
        Unknown
    }

    public enum ResponseCode
    {
        Success = 200,
        Error = 500,
        NotFound = 404
    }
}
