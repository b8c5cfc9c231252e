using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.IO;

namespace SELREFEN.SE.Util.Zip {
	public class XmlSerializerDataSource<T> : IStaticDataSource {

		T instance;

		public XmlSerializerDataSource( T instance ) {
			this.instance = instance;
		}

		public Stream GetSource() {
			MemoryStream ms = new MemoryStream();

			// The writer is disposed before the rewind so all XML is flushed into the stream. Each
			// call returns a new stream for the caller.
			using( XmlWriter w = XmlWriter.Create( ms ) ) {
				XmlSerializer s = new XmlSerializer( typeof( T ) );
				s.Serialize( w, instance );
			}

			// Seek back to the beginning of the stream so the right data gets written
			ms.Seek( 0, SeekOrigin.Begin );

			return ms;
		}
	}
}
