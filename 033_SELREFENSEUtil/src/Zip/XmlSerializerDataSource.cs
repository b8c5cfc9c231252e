/*
 * Wraps an object as a SharpZipLib static data source. Each GetSource call XML-serializes the
 * object into a new MemoryStream, which belongs to the caller.
 */
namespace SELREFEN.SE.Util.Zip
{
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using ICSharpCode.SharpZipLib.Zip;

    public class XmlSerializerDataSource<T> : IStaticDataSource
    {
        private T instance;

        public XmlSerializerDataSource(T instance)
        {
            this.instance = instance;
        }

        public Stream GetSource()
        {
            MemoryStream stream = new MemoryStream();
            // Disposing the writer flushes it. XmlWriter.Create leaves the stream open by default,
            // so the MemoryStream remains usable afterwards.
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(writer, instance);
            }
            // Rewinds so that the reader starts at the first serialized byte.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
    }
}
