/*
 * Content kinds a response can declare; Server maps them to Content-Type.
 */
namespace SELREFEN.SE.Util.Web {
	public enum MediaType { Html, Text, Xml, Jpeg, Png , CSS , Unknown }
}
