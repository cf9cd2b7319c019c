/*
 * Converts model objects to and from XElement with XmlSerializer, and clones them by a round trip.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SC.Server.Model
{
    internal static class ModelXml
    {
        public static XElement ToXElement<T>(T value)
        {
            XDocument doc = new XDocument();
            // The writer is disposed before Root is read, so everything it buffered is in the
            // document.
            using (var writer = doc.CreateWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }
            return doc.Root;
        }

        public static T FromXElement<T>(XElement element) where T : class
        {
            if (element == null)
            {
                // A null column gives null here; the callers then fall back to defaults.
                return null;
            }
            using (var reader = element.CreateReader())
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T Clone<T>(T value) where T : class
        {
            // Makes a deep copy of what XmlSerializer writes, which means public read/write
            // members only.
            return value == null ? null : FromXElement<T>(ToXElement(value));
        }
    }
}
