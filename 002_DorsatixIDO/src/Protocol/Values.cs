/*
 * Converts values to and from the runtime's normalized text and carries that text in row values,
 * property lists, link pairs and method parameters, together with their XML form. A null is kept
 * as the IDONull text: setters turn a C# null into it, FromObject turns any value IDONull.IsNull
 * accepts into it, and ToObject turns it back into null, which ToValue makes default(T). A value
 * element carries its text in a Value attribute or holds an IDONull child, and Read treats a
 * missing Value attribute as null, so text from Write reads back the same. InvokeParameterList and
 * PropertyPair build and parse their Parameters and LinkBy elements from the items' own element
 * methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// Conversions shared by the protocol's values, which are the runtime's normalized text; a null
    /// is the IDO null text.
    /// </summary>
    internal static class ProtocolValue
    {
        public static string FromObject(object value)
        {
            // Null is checked before formatting, so every null-like value becomes the same IDONull
            // text.
            if (IDONull.IsNull(value))
                return IDONull.Value.ToString();
            return TextUtil.FormatNormalizedString(value);
        }

        public static object ToObject(string value, Type type)
        {
            // The null text gives null for any type, before parsing is tried.
            if (IDONull.IsNull(value))
                return null;
            object result;
            if (!TextUtil.ParseNormalizedString(value, type, out result))
                MGException.Throw("'{0}' is not a valid {1} value.", value, type.Name);
            return result;
        }

        public static T ToValue<T>(string value)
        {
            object result = ToObject(value, typeof(T));
            // A null becomes default(T): for example, an IDO null read as int gives 0, and read as
            // string gives null.
            return result == null ? default(T) : (T)result;
        }

        /// <summary>
        /// A value element holds its text in a Value attribute, or an IDONull child for a null.
        /// </summary>
        public static XElement Write(XElement element, string value)
        {
            // Write only adds to the element and never removes an existing Value attribute or
            // child, so it expects a fresh element such as ToElement creates.
            if (IDONull.IsNull(value))
                element.Add(new XElement("IDONull"));
            else
                element.SetAttributeValue("Value", value);
            return element;
        }

        public static string Read(XElement element)
        {
            XAttribute value = element.Attribute("Value");
            // A missing attribute reads as the null text whether or not an IDONull child is there;
            // any attribute present, even an empty one, is returned as its own text.
            return value == null ? IDONull.Value.ToString() : value.Value;
        }
    }

    /// <summary>
    /// One value of a returned row.
    /// </summary>
    public class IDOPropertyValue
    {
        /// <summary>
        /// A new value is null until it is set; the setter below maps a C# null to the same null
        /// text.
        /// </summary>
        private string value = IDONull.Value.ToString();

        public string Value
        {
            get { return value; }
            set { this.value = value ?? IDONull.Value.ToString(); }
        }

        public bool IsNull { get { return IDONull.IsNull(value); } }

        public void SetValue(object newValue)
        {
            value = ProtocolValue.FromObject(newValue);
        }

        public T GetValue<T>()
        {
            return ProtocolValue.ToValue<T>(value);
        }

        public T? GetNullableValue<T>() where T : struct
        {
            // IsNull is checked first, so a null gives a null T? rather than GetValue's default: a
            // null read as int gives null here but 0 from GetValue<int>.
            return IsNull ? (T?)null : GetValue<T>();
        }
    }

    /// <summary>
    /// The values of one row, by the position of their property in the response's property list.
    /// </summary>
    public class IDOPropertyValueList : IEnumerable<IDOPropertyValue>
    {
        private readonly List<IDOPropertyValue> values = new List<IDOPropertyValue>();

        public int Count { get { return values.Count; } }

        public IDOPropertyValue this[int index] { get { return values[index]; } }

        /// <summary>
        /// Makes sure values 0 to capacity - 1 exist; new ones are null.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            // The list only grows; a capacity below Count removes nothing. For example, with Count
            // 2, SetCapacity(5) adds three null values at indexes 2 to 4.
            while (values.Count < capacity)
                values.Add(new IDOPropertyValue());
        }

        public void Add(IDOPropertyValue value)
        {
            values.Add(value);
        }

        public IEnumerator<IDOPropertyValue> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return values.GetEnumerator(); }
    }

    /// <summary>
    /// Ordered property names, written as a comma list.
    /// </summary>
    public class PropertyList
    {
        private readonly List<string> names = new List<string>();

        public PropertyList()
        {
        }

        /// <summary>
        /// The names are copied, so the two lists change independently afterwards.
        /// </summary>
        public PropertyList(PropertyList other)
        {
            names.AddRange(other.names);
        }

        public PropertyList(string propertyList)
        {
            SetProperties(propertyList);
        }

        /// <summary>
        /// The list itself, not a copy.
        /// </summary>
        public List<string> List { get { return names; } }

        public int Count { get { return names.Count; } }

        public string this[int index] { get { return names[index]; } }

        public void Add(string name)
        {
            names.Add(name);
        }

        public int IndexOf(string name)
        {
            return names.IndexOf(name);
        }

        public void SetProperties(string propertyList)
        {
            names.Clear();
            // Names are trimmed and empty ones dropped: " A, ,B " gives A and B. A null gives an
            // empty list, and any previous names are cleared first.
            if (propertyList != null)
                names.AddRange(propertyList.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0));
        }

        public override string ToString()
        {
            // Joining with ", " lets SetProperties(ToString()) give back the same names, as long
            // as the names hold no commas and no leading or trailing spaces.
            return string.Join(", ", names);
        }
    }

    /// <summary>
    /// A parent property and the child property that must hold its value.
    /// </summary>
    public class PropertyPair
    {
        public PropertyPair(string parentProperty, string childProperty)
        {
            ParentProperty = parentProperty;
            ChildProperty = childProperty;
        }

        public string ParentProperty { get; private set; }
        public string ChildProperty { get; private set; }

        internal XElement ToElement()
        {
            return new XElement("PropertyPair", new XAttribute("ParentProperty", ParentProperty), new XAttribute("ChildProperty", ChildProperty));
        }

        internal static List<PropertyPair> ReadList(XElement parent)
        {
            XElement linkBy = parent.Element("LinkBy");
            // No LinkBy element gives null rather than an empty list, and WriteList maps null back
            // to no element; an empty LinkBy gives an empty list.
            if (linkBy == null)
                return null;
            // A missing attribute casts to a null string rather than failing.
            return linkBy.Elements("PropertyPair").Select(e => new PropertyPair((string)e.Attribute("ParentProperty"), (string)e.Attribute("ChildProperty"))).ToList();
        }

        internal static XElement WriteList(IEnumerable<PropertyPair> pairs)
        {
            // Because XElement ignores null content, a null pairs list adds no LinkBy element to
            // its parent.
            return pairs == null ? null : new XElement("LinkBy", pairs.Select(p => p.ToElement()));
        }
    }

    /// <summary>
    /// Read access to the property values of a parent row, by property name.
    /// </summary>
    public interface IIDOItemPropertyAccessor
    {
        string GetPropertyValue(string propertyName);
    }

    public interface ISupportsTransientAttributes
    {
        IDictionary<string, string> TransientAttributes { get; }
    }

    /// <summary>
    /// One parameter of a method call.
    /// </summary>
    public class InvokeParameter
    {
        private string value = IDONull.Value.ToString();

        public InvokeParameter(object value, bool byRef)
        {
            // The value goes through SetValue, so the object is stored as normalized text and a
            // null becomes the null text.
            SetValue(value);
            ByRef = byRef;
        }

        public string Value
        {
            get { return value; }
            set { this.value = value ?? IDONull.Value.ToString(); }
        }

        public bool ByRef { get; set; }

        public bool IsNull { get { return IDONull.IsNull(value); } }

        public void SetValue(object newValue)
        {
            value = ProtocolValue.FromObject(newValue);
        }

        public T GetValue<T>()
        {
            return ProtocolValue.ToValue<T>(value);
        }

        /// <summary>
        /// The default for a null or a value that is not a T.
        /// </summary>
        public T GetValue<T>(T defaultValue)
        {
            object result;
            // Unlike GetValue<T>(), this never reaches MGException: a null or unparsable text
            // gives the default. For example, "abc" read as int with a default of -1 gives -1.
            if (IsNull || !TextUtil.ParseNormalizedString(value, typeof(T), out result))
                return defaultValue;
            return (T)result;
        }

        public object GetValue(Type type)
        {
            return ProtocolValue.ToObject(value, type);
        }

        internal XElement ToElement()
        {
            XElement e = new XElement("InvokeParameter");
            // ByRef is written only when true, and FromElement reads a missing attribute as false,
            // so false round-trips as absence.
            if (ByRef)
                e.SetAttributeValue("ByRef", "true");
            return ProtocolValue.Write(e, value);
        }

        internal static InvokeParameter FromElement(XElement e)
        {
            // The parameter is created null and its Value then set to the raw text, so the text is
            // kept as read rather than parsed and reformatted.
            InvokeParameter p = new InvokeParameter(null, (bool?)e.Attribute("ByRef") ?? false);
            p.Value = ProtocolValue.Read(e);
            return p;
        }
    }

    /// <summary>
    /// Parameters of a method call by position.
    /// </summary>
    public class InvokeParameterList : IEnumerable<InvokeParameter>
    {
        private readonly List<InvokeParameter> parameters = new List<InvokeParameter>();

        public int Count { get { return parameters.Count; } }

        public InvokeParameter this[int index] { get { return parameters[index]; } }

        public void Add(object value)
        {
            Add(value, false);
        }

        public void Add(object value, bool byRef)
        {
            parameters.Add(new InvokeParameter(value, byRef));
        }

        public IEnumerator<InvokeParameter> GetEnumerator() { return parameters.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return parameters.GetEnumerator(); }

        internal XElement ToElement()
        {
            return new XElement("Parameters", parameters.Select(p => p.ToElement()));
        }

        internal static InvokeParameterList FromElement(XElement e)
        {
            InvokeParameterList list = new InvokeParameterList();
            // A null element gives an empty list; only InvokeParameter children are read, in
            // document order.
            if (e != null)
                list.parameters.AddRange(e.Elements("InvokeParameter").Select(InvokeParameter.FromElement));
            return list;
        }
    }
}
