/*
 * Contract for request handlers; a null response means the request was not handled.
 */
namespace SELREFEN.SE.Util.Web
{
    public interface IApplication
    {
        Response HandleRequest(Request request);
    }
}
