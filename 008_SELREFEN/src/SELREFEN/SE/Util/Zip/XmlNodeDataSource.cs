using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.IO;

namespace SELREFEN.SE.Util.Zip {
	/// <summary>
	/// Zip entry source that writes an XML node (with its children) as a document.
	/// </summary>
	public class XmlNodeDataSource : IStaticDataSource {

		XmlNode node;

		public XmlNodeDataSource( XmlNode node ) {
			this.node = node;
		}

		public Stream GetSource() {
			MemoryStream ms = new MemoryStream();

			using( XmlWriter w = XmlWriter.Create( ms ) ) {
				node.WriteTo( w );
			}

			ms.Seek( 0, SeekOrigin.Begin );

			return ms;
		}
	}
}
