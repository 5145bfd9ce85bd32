using System.IO;
using System.Xml.Serialization;

namespace cyviRix.Framework.Xml
{
    /// <summary>
    /// A utility class to serialize objects to and from XML
    /// </summary>
    public class SerializeXmlObject
    {
        /// <summary>
        /// Builds an object from a stream of Xml
        /// </summary>
        public static T FromStream<T>(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // Rewinds before reading, so the stream must be seekable; any content the caller read
            // past is read again from the start.
            stream.Position = 0;
            return (T)serializer.Deserialize(stream);
        }

        /// <summary>
        /// Returns the Xml representation of the specified object.
        /// </summary>
        public static Stream ToStream<T>(T obj)
        {
            MemoryStream memoryStream = new MemoryStream();
            // Uses the runtime type rather than T, so a derived object is written with all its own
            // members; a null obj throws here.
            XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
            xmlSerializer.Serialize(memoryStream, obj);

            // Rewound so the caller can read the XML straight away without seeking; the caller
            // owns and disposes the stream.
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
