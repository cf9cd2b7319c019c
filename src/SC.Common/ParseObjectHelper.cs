/*
 * Turns objects into text or a file: XML without a declaration, or a binary file holding the
 * type's assembly-qualified name followed by the object's JSON.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SC.Common
{
    public static class ParseObjectHelper
    {
        public static string XMLSerializeObject<T>(T obj)
        {
            // Uses the runtime type rather than T, so a derived object keeps its own members; a
            // null obj throws here.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (StringWriter text = new StringWriter())
            using (XmlWriter writer = XmlWriter.Create(text, settings))
            {
                serializer.Serialize(writer, obj);
                writer.Flush();
                return text.ToString();
            }
        }

        public static void BinarySerializeObjectToFile(object obj, string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
            {
                // BinaryWriter writes each string with a length prefix, so reading the file back
                // takes two ReadString calls: first the type name, then the JSON.
                writer.Write(obj.GetType().AssemblyQualifiedName);
                writer.Write(JsonConvert.SerializeObject(obj));
            }
        }
    }
}
