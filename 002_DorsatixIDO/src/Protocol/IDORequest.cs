/*
 * Carries protocol requests and their payloads as XML text. IDORequest.ToXml writes an IDORequest
 * root element with the request type and sender attributes, then appends the payload's own
 * element. FromXml checks the root, parses the type and hands the first child element to
 * PayloadBase.ParseElement, which picks the payload class from the element's local name. The Xml
 * helper keeps attribute handling uniform: null values are left out on write, and a missing
 * attribute falls back to a default the caller gives on read.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// Base of every request and response payload; each travels as an element named after its
    /// class.
    /// </summary>
    public abstract class PayloadBase
    {
        /// <summary>
        /// Each payload class builds its element here; both ToXml methods rely on it.
        /// </summary>
        internal abstract XElement ToElement();

        public string ToXml()
        {
            // DisableFormatting adds no indentation or line breaks to the text.
            return ToElement().ToString(SaveOptions.DisableFormatting);
        }

        public static PayloadBase FromXml(string xml)
        {
            // PreserveWhitespace keeps whitespace text as it is in the input instead of dropping
            // it.
            return ParseElement(XElement.Parse(xml, LoadOptions.PreserveWhitespace));
        }

        internal static PayloadBase ParseElement(XElement e)
        {
            // Chosen by local name only, so namespaces play no part. A name not in this list
            // throws FormatException, as FromXml does for its own errors.
            switch (e.Name.LocalName)
            {
                case "GetIDONamesResponseData": return GetIDONamesResponseData.FromElement(e);
                case "GetPropertyInfoRequestData": return GetPropertyInfoRequestData.FromElement(e);
                case "GetPropertyInfoResponseData": return GetPropertyInfoResponseData.FromElement(e);
                case "LoadCollectionRequestData": return LoadCollectionRequestData.FromElement(e);
                case "LoadCollectionResponseData": return LoadCollectionResponseData.FromElement(e);
                case "UpdateCollectionRequestData": return UpdateCollectionRequestData.FromElement(e);
                case "UpdateCollectionResponseData": return UpdateCollectionResponseData.FromElement(e);
                case "InvokeRequestData": return InvokeRequestData.FromElement(e);
                case "InvokeResponseData": return InvokeResponseData.FromElement(e);
                default: throw new FormatException(string.Format("{0} is not a request or response payload.", e.Name.LocalName));
            }
        }
    }

    /// <summary>
    /// One request: its type, who sent it (initiator, source, target) and its payload.
    /// &lt;IDORequest RequestType="..." InitiatorType="..." InitiatorName="..." SourceName="..."
    /// TargetName="..."&gt;payload&lt;/IDORequest&gt;
    /// </summary>
    public class IDORequest
    {
        /// <summary>
        /// Null when the request carries no payload element.
        /// </summary>
        private readonly PayloadBase payload;

        public IDORequest(RequestType requestType, PayloadBase payload)
        {
            RequestType = requestType;
            this.payload = payload;
        }

        public RequestType RequestType { get; private set; }
        public string InitiatorType { get; set; }
        public string InitiatorName { get; set; }
        public string SourceName { get; set; }
        public string TargetName { get; set; }

        public PayloadBase GetRequestPayload()
        {
            return payload;
        }

        /// <summary>
        /// Throws FormatException for text that is not a request.
        /// </summary>
        public static IDORequest FromXml(string xml)
        {
            XElement e;
            try
            {
                e = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException ex)
            {
                throw new FormatException("The request is not well-formed XML: " + ex.Message, ex);
            }
            if (e.Name.LocalName != "IDORequest")
                throw new FormatException("The request's root element must be IDORequest.");
            RequestType type;
            // The parse is case-sensitive. A missing attribute casts to null, which fails the
            // parse and leads to the FormatException below.
            if (!Enum.TryParse((string)e.Attribute("RequestType"), out type))
                throw new FormatException(string.Format("'{0}' is not a request type.", (string)e.Attribute("RequestType")));

            XElement payloadElement = null;
            // Only the first child element is taken, and later ones are ignored. With no child
            // element the payload is null.
            foreach (XElement child in e.Elements())
            {
                payloadElement = child;
                break;
            }
            IDORequest request = new IDORequest(type, payloadElement == null ? null : PayloadBase.ParseElement(payloadElement));
            request.InitiatorType = (string)e.Attribute("InitiatorType");
            request.InitiatorName = (string)e.Attribute("InitiatorName");
            request.SourceName = (string)e.Attribute("SourceName");
            request.TargetName = (string)e.Attribute("TargetName");
            return request;
        }

        public string ToXml()
        {
            // RequestType is written by its enum name, which FromXml parses back.
            XElement e = new XElement("IDORequest", new XAttribute("RequestType", RequestType));
            Xml.Set(e, "InitiatorType", InitiatorType);
            Xml.Set(e, "InitiatorName", InitiatorName);
            Xml.Set(e, "SourceName", SourceName);
            Xml.Set(e, "TargetName", TargetName);
            // A request with a null payload is written with no child element, and FromXml reads
            // that back as a null payload.
            if (payload != null)
                e.Add(payload.ToElement());
            return e.ToString(SaveOptions.DisableFormatting);
        }
    }

    internal static class Xml
    {
        /// <summary>
        /// Sets an attribute; a null leaves it out.
        /// </summary>
        public static void Set(XElement e, string name, object value)
        {
            if (value != null)
                e.SetAttributeValue(name, value is bool ? ((bool)value ? "true" : "false") : value);
        }

        public static string Text(XElement e, string name, string defaultValue)
        {
            XAttribute a = e.Attribute(name);
            // An attribute present with empty text returns "", not the default.
            return a == null ? defaultValue : a.Value;
        }

        public static T Enum<T>(XElement e, string name, T defaultValue) where T : struct
        {
            XAttribute a = e.Attribute(name);
            // The name is matched ignoring case; text that names no member makes Enum.Parse throw
            // ArgumentException.
            return a == null ? defaultValue : (T)System.Enum.Parse(typeof(T), a.Value, true);
        }
    }
}
