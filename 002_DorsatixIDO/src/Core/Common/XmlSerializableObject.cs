/*
 * Turns an object into XML text and back with XmlSerializer. ToXml writes the object's runtime
 * type with no XML declaration and no namespace declarations. FromXml reads text into an instance
 * of a type the caller names.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Base of objects that travel as XML text through XmlSerializer.
    /// </summary>
    public class XmlSerializableObject
    {
        public string ToXml()
        {
            // GetType() is the runtime type, so a derived class's members are written too.
            XmlSerializer serializer = new XmlSerializer(GetType());
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace keeps the serializer from adding its
            // xmlns:xsi and xmlns:xsd declarations.
            noNamespaces.Add(string.Empty, string.Empty);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (StringWriter text = new StringWriter())
            {
                // The writer is disposed before text.ToString(), which flushes all buffered output
                // into the StringWriter.
                using (XmlWriter writer = XmlWriter.Create(text, settings))
                {
                    serializer.Serialize(writer, this, noNamespaces);
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Returns object: the caller casts the result to the type it passed.
        /// </summary>
        public static object FromXml(Type type, string xml)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StringReader reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }
    }
}
