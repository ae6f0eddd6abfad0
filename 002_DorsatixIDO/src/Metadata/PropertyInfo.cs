/*
 * Captures a property's description as a map from interface member name to text, and moves it to
 * and from XML. The constructor reads every getter of IPropertyInfoProvider from a provider by
 * reflection, storing bools as "1" or "0" and other values as their ToString text. It fills
 * DefaultValue from the given default when the provider left it null. The getters read back from
 * the map, so a snapshot rebuilt by FromElement answers only for attributes present in the element
 * and gives null for the rest.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;

namespace Dorsatix.IDO.Metadata
{
    /// <summary>
    /// What GetPropertyInfo tells of a property: its name, how it is implemented and its effective
    /// attributes (null when unset).
    /// </summary>
    public interface IPropertyInfoProvider
    {
        string Name { get; }
        string IsReadOnly { get; }
        string DataLength { get; }
        string LabelStringID { get; }
        string DataType { get; }
        string DefaultIMECharset { get; }
        string DateFormat { get; }
        string SubcollectionName { get; }
        string LinkBySpec { get; }
        string BinaryDataFormat { get; }
        string PropertyClass { get; }
        string IsRORecordFlag { get; }
        string DomainListProperties { get; }
        string DataDecimalPos { get; }
        string CaseFormat { get; }
        string BoolTrueValue { get; }
        string DomainIDOName { get; }
        string ColumnDataType { get; }
        string InputMask { get; }
        string JustifyFormat { get; }
        string DomainProperty { get; }
        string BoolFalseValue { get; }
        string DefaultValue { get; }
        string IsRequired { get; }
        int KeySequence { get; }
        bool IsContainsRelationship { get; }
    }

    /// <summary>
    /// A snapshot of a property for GetPropertyInfo. Its default is the property's DefaultValue
    /// attribute, else the default of its column.
    /// </summary>
    public class PropertyInfo : IPropertyInfoProvider
    {
        /// <summary>
        /// Read once for the type: the interface's getters, which fix the set of keys the
        /// constructor fills.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo[] members = typeof(IPropertyInfoProvider).GetProperties();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// After this constructor, values holds a key for every interface member, even those whose
        /// value is null.
        /// </summary>
        public PropertyInfo(IPropertyInfoProvider provider, string defaultValue)
        {
            foreach (System.Reflection.PropertyInfo member in members)
            {
                object value = member.GetValue(provider);
                // Bools are checked before ToString, because ToString would give "True" or
                // "False", which IsContainsRelationship, comparing with "1", would read as false.
                // Example: KeySequence 2 gives "2", IsContainsRelationship true gives "1", and a
                // null string stays null under its key.
                values[member.Name] = value == null ? null : value is bool ? ((bool)value ? "1" : "0") : value.ToString();
            }
            // The loop always stores a DefaultValue key, so this indexer cannot miss. Only null is
            // replaced: an empty string from the provider is kept, and the column default is then
            // ignored.
            if (values["DefaultValue"] == null)
                values["DefaultValue"] = defaultValue;
        }

        /// <summary>
        /// Only FromElement uses this, filling values from XML attributes; no default fallback is
        /// applied on that path.
        /// </summary>
        private PropertyInfo()
        {
        }

        private string Get(string name)
        {
            string value;
            // TryGetValue leaves value null for a missing key, so an absent attribute reads as
            // null instead of throwing.
            values.TryGetValue(name, out value);
            return value;
        }

        public string Name { get { return Get("Name"); } }
        public string IsReadOnly { get { return Get("IsReadOnly"); } }
        public string DataLength { get { return Get("DataLength"); } }
        public string LabelStringID { get { return Get("LabelStringID"); } }
        public string DataType { get { return Get("DataType"); } }
        public string DefaultIMECharset { get { return Get("DefaultIMECharset"); } }
        public string DateFormat { get { return Get("DateFormat"); } }
        public string SubcollectionName { get { return Get("SubcollectionName"); } }
        public string LinkBySpec { get { return Get("LinkBySpec"); } }
        public string BinaryDataFormat { get { return Get("BinaryDataFormat"); } }
        public string PropertyClass { get { return Get("PropertyClass"); } }
        public string IsRORecordFlag { get { return Get("IsRORecordFlag"); } }
        public string DomainListProperties { get { return Get("DomainListProperties"); } }
        public string DataDecimalPos { get { return Get("DataDecimalPos"); } }
        public string CaseFormat { get { return Get("CaseFormat"); } }
        public string BoolTrueValue { get { return Get("BoolTrueValue"); } }
        public string DomainIDOName { get { return Get("DomainIDOName"); } }
        public string ColumnDataType { get { return Get("ColumnDataType"); } }
        public string InputMask { get { return Get("InputMask"); } }
        public string JustifyFormat { get { return Get("JustifyFormat"); } }
        public string DomainProperty { get { return Get("DomainProperty"); } }
        public string BoolFalseValue { get { return Get("BoolFalseValue"); } }
        public string DefaultValue { get { return Get("DefaultValue"); } }
        public string IsRequired { get { return Get("IsRequired"); } }
        /// <summary>
        /// A missing or null entry counts as 0; any other text must parse as an integer, or
        /// int.Parse throws FormatException. Example: "3" gives 3.
        /// </summary>
        public int KeySequence { get { return int.Parse(Get("KeySequence") ?? "0"); } }
        /// <summary>
        /// Only the exact text "1" is true; null, "0" and any other text are false.
        /// </summary>
        public bool IsContainsRelationship { get { return Get("IsContainsRelationship") == "1"; } }

        /// <summary>
        /// Null entries are left out, so after a round trip a null value and a missing key both
        /// come back as absent, and Get gives null for either.
        /// </summary>
        internal XElement ToElement()
        {
            XElement e = new XElement("PropertyInfo");
            foreach (KeyValuePair<string, string> value in values)
                if (value.Value != null)
                    e.SetAttributeValue(value.Key, value.Value);
            return e;
        }

        internal static PropertyInfo FromElement(XElement e)
        {
            PropertyInfo info = new PropertyInfo();
            // Every attribute is copied under its local name, so whatever ToElement wrote comes
            // back under the same keys.
            foreach (XAttribute a in e.Attributes())
                info.values[a.Name.LocalName] = a.Value;
            return info;
        }
    }
}
