/*
 * Values equal their HTTP status codes; Server writes 500 for anything other than 200 or 404.
 */
namespace SELREFEN.SE.Util.Web {
	public enum ResponseCode { Success = 200, Error = 500, NotFound = 404 }
}
