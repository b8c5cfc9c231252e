/*
 * Request handler contract; Server treats a null response as not handled here.
 */
namespace SELREFEN.SE.Util.Web {
	public interface IApplication {
		Response HandleRequest( Request request );
	}
}
