using System.IO;
using System.Xml.Serialization;

namespace VelvaTo.Core.Converters
{
    public static class XmlConverter
    {
        /// <summary>
        /// Reads an object of type T from XML text with the XmlSerializer. Null or empty text gives the
        /// default of T.
        /// </summary>
        public static T DeserializeXml<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return default;

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
