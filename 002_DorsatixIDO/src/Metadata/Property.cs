/*
 * Describes one property of an IDO: how it is implemented (bound to a table column, unbound, or a
 * subcollection), where its column lives, its key position and its attributes.
 * GetEffectiveAttribute resolves attribute values lazily, looking first in the property's
 * attribute set and then in its property class, both fetched from the metadata provider.
 * EffectiveAttributes parses those strings once into a cached PropertyAttributes object, which
 * typed members such as IsReadOnly, ClrType and SqlDbType read. The explicit IPropertyInfoProvider
 * members instead return the raw strings, resolved on each call.
 */
using System;
using System.Text.RegularExpressions;

using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;
using System.Diagnostics;

namespace Dorsatix.IDO.Metadata
{
    public class Property : MetaDataCacheObject, IPropertyInfoProvider
    {
        #region Public Properties

        public string Name
        {
            get { return propertyName; }
        }

        public string PropertyClass
        {
            get { return this.propertyClass; }
            set { this.propertyClass = value; }
        }

        public Guid AttributeSetId
        {
            get { return attributeSetId; }
            set { attributeSetId = value; }
        }

        public PropertyImpl Implementation
        {
            get { return propertyImpl; }
            set { propertyImpl = value; }
        }

        public string TableAlias
        {
            get { return tableAlias; }
            set { tableAlias = value; }
        }

        public string ColumnName
        {
            get { return columnName; }
            set { columnName = value; }
        }

        public short KeySequence
        {
            get { return keySequence; }
        }

        public bool PseudoKey
        {
            get { return pseudoKey; }
            set { pseudoKey = value; }
        }

        public string Expression
        {
            get { return expression; }
            set { expression = value; }
        }

        public string SubcollectionName
        {
            get { return subcollectionName; }
            set { subcollectionName = value; }
        }

        #endregion

        #region Constructors/Destructor

        /// <summary>
        /// Owned property whose key sequence comes from metadata; a value above zero makes
        /// PropertyCollection also index it as a key.
        /// </summary>
        public Property(string name, short keySequence, MetaDataCacheObject owner)
            : base(owner)
        {
            this.propertyName = name;
            this.keySequence = keySequence;
        }

        // used to construct an empty metadata helper object
        public Property(string name, string columnName, string tableAlias, short keySequence)
            : base(null)
        {
            propertyName = name;
            ColumnName = columnName;
            TableAlias = tableAlias;
            this.keySequence = keySequence;
        }

        #endregion

        /// <summary>
        /// A value in the attribute set wins; the property class is consulted only when the set
        /// lacks the attribute and PropertyClass is non-empty. Returns null when neither source has
        /// it, which callers such as PropertyAttributes treat as absent. MDProvider must be
        /// available, since the attribute set lookup is made unconditionally.
        /// </summary>
        public virtual string GetEffectiveAttribute(AttributeName attrName)
        {
            // Starts as null so that a missing attribute set and a missing property class both
            // yield null.
            string attrValue = null;
            AttributeSet attrSet;

            // first, get value from attribute set...
            attrSet = MDProvider.AttributeSets[AttributeSetId];
            if (attrSet != null)
            {
                attrValue = attrSet[attrName];
            }

            // second, get value from property class (if needed)...
            if ((attrValue == null) && (PropertyClass != string.Empty))
            {
                PropertyClass pc = MDProvider.PropertyClasses[PropertyClass];
                if (pc != null)
                {
                    // The property class resolves the attribute through its own
                    // GetEffectiveAttribute.
                    attrValue = pc.GetEffectiveAttribute(attrName);
                }
            }

            return attrValue;
        }

        /// <summary>
        /// Built once, on first read under a lock, and then reused, so attribute changes made after
        /// that first read are not reflected. Building it can raise an error when the data type is
        /// missing, because PropertyAttributes requires one for non-subcollection properties.
        /// </summary>
        public PropertyAttributes EffectiveAttributes
        {
            get
            {
                lock (propertyAttributesLock)
                {
                    if (propertyAttributes == null)
                    {
                        Trace.WriteLine(
                            string.Format(">>>> Creating EffectiveAttributes for {0} IDO:",
                                          Name));
                        // Trace output is written only when the cached object is first created.
                        propertyAttributes = new PropertyAttributes(this);
                    }
                }

                return propertyAttributes;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // For example, flags of ReadOnly | Uppercase give true; Nullable alone gives
                // false.
                PropertyAttributeFlags attrFlags = EffectiveAttributes.AttributeFlags;
                return ((attrFlags & PropertyAttributeFlags.ReadOnly) == PropertyAttributeFlags.ReadOnly);
            }
        }

        public bool IsRowID
        {
            // Both checks are exact, case-sensitive comparisons and require a bound property.
            get { return (Implementation == PropertyImpl.Bound && ColumnName == "RowPointer"); }
        }

        public bool IsRecordDate
        {
            get { return (Implementation == PropertyImpl.Bound && ColumnName == "RecordDate"); }
        }

        /// <summary>
        /// Matches a bound property on the given alias whose column is RowPointer or RecordDate in
        /// any letter case; the anchored regex rejects names that merely contain them, such as
        /// RowPointerOld.
        /// </summary>
        public bool IsLockProperty(string tableAlias)
        {
            return ((Implementation == PropertyImpl.Bound) &&
                    (TableAlias == tableAlias) &&
                    (Regex.IsMatch(ColumnName, "(^RowPointer$)|(^RecordDate$)", RegexOptions.IgnoreCase)));
        }

        public bool IsBoundTo(string tableAlias)
        {
            return ((Implementation == PropertyImpl.Bound) && (TableAlias == tableAlias));
        }

        public virtual bool IsItemID
        {
            get { return false; }
        }

        public virtual bool IsItemWarnings
        {
            get { return false; }
        }

        public Type ClrType
        {
            get
            {
                // Subcollections and properties without a data type have no CLR type and are
                // reported through MGException.Throw; the type itself comes from the raw DataType
                // attribute string.
                if (EffectiveAttributes.DataType == DataType.Unknown)
                {
                    MGException.Throw("Missing data type for property {0}.{1}.", OwnedBy, Name);
                }
                else if (EffectiveAttributes.DataType == DataType.Subcollection)
                {
                    MGException.Throw("Invalid use of property {0}.{1}.", OwnedBy, Name);
                }

                return TypeUtil.TypeFromDorsatixType(GetEffectiveAttribute(AttributeName.DataType));
            }
        }

        public System.Data.SqlDbType SqlDbType
        {
            get
            {
                if (EffectiveAttributes.DataType == DataType.Unknown)
                {
                    MGException.Throw("Missing data type for property {0}.{1}.", OwnedBy, Name);
                }
                else if (EffectiveAttributes.DataType == DataType.Subcollection)
                {
                    MGException.Throw("Invalid use of property {0}.{1}.", OwnedBy, Name);
                }

                // Unlike ClrType, this maps the string form of the parsed DataType rather than the
                // raw attribute text.
                return TypeUtil.SqlDbTypeFromDorsatixType(EffectiveAttributes.DataType.ToString());
            }
        }

        public string FormatQualifiedColumnName()
        {
            return FormatQualifiedColumnName(TableAlias);
        }

        /// <summary>
        /// Only bound properties have a column, so any other implementation yields an empty string.
        /// For alias t1 and column Qty the result is [t1].[Qty].
        /// </summary>
        public string FormatQualifiedColumnName(string tableAliasOverride)
        {
            string qualifiedName = string.Empty;

            if (Implementation == PropertyImpl.Bound)
            {
                qualifiedName = string.Format("[{0}].[{1}]", tableAliasOverride, ColumnName);
            }

            return qualifiedName;
        }

        public string SqlParameterName
        {
            // A property named Qty gives @Qty.
            get { return string.Format("@{0}", Name); }
        }

        public bool IsUDF
        {
            get { return TableAlias == "__udf"; }
        }

        #region IPropertyInfoProvider Members

        /// <summary>
        /// The interface members return the unparsed attribute strings, resolved afresh on each
        /// call and null when absent, instead of the cached typed values.
        /// </summary>
        string IPropertyInfoProvider.IsReadOnly
        {
            get { return GetEffectiveAttribute(AttributeName.IsReadOnly); }
        }

        string IPropertyInfoProvider.DataLength
        {
            get { return GetEffectiveAttribute(AttributeName.DataLength); }
        }

        string IPropertyInfoProvider.LabelStringID
        {
            get { return GetEffectiveAttribute(AttributeName.LabelStringID); }
        }

        string IPropertyInfoProvider.DataType
        {
            get { return GetEffectiveAttribute(AttributeName.DataType); }
        }

        string IPropertyInfoProvider.DefaultIMECharset
        {
            get { return GetEffectiveAttribute(AttributeName.DefaultIMECharset); }
        }

        string IPropertyInfoProvider.DateFormat
        {
            get { return GetEffectiveAttribute(AttributeName.DateFormat); }
        }

        string IPropertyInfoProvider.SubcollectionName
        {
            get { return SubcollectionName; }
        }

        string IPropertyInfoProvider.LinkBySpec
        {
            // Only subcollection properties expose their Expression as the link spec; every other
            // implementation returns null.
            get
            {
                switch (propertyImpl)
                {
                    case PropertyImpl.Subcollection:
                        return Expression;
                }

                return null;
            }
        }

        string IPropertyInfoProvider.BinaryDataFormat
        {
            get { return GetEffectiveAttribute(AttributeName.BinaryDataFormat); }
        }

        string IPropertyInfoProvider.PropertyClass
        {
            get { return PropertyClass; }
        }

        string IPropertyInfoProvider.IsRORecordFlag
        {
            get { return GetEffectiveAttribute(AttributeName.IsRORecordFlag); }
        }

        string IPropertyInfoProvider.DomainListProperties
        {
            get { return GetEffectiveAttribute(AttributeName.DomainListProperties); }
        }

        string IPropertyInfoProvider.DataDecimalPos
        {
            get { return GetEffectiveAttribute(AttributeName.DataDecimalPos); }
        }

        string IPropertyInfoProvider.CaseFormat
        {
            get { return GetEffectiveAttribute(AttributeName.CaseFormat); }
        }

        string IPropertyInfoProvider.BoolTrueValue
        {
            get { return GetEffectiveAttribute(AttributeName.BoolTrueValue); }
        }

        string IPropertyInfoProvider.DomainIDOName
        {
            get { return GetEffectiveAttribute(AttributeName.DomainIDOName); }
        }

        string IPropertyInfoProvider.ColumnDataType
        {
            get { return GetEffectiveAttribute(AttributeName.ColumnDataType); }
        }

        string IPropertyInfoProvider.InputMask
        {
            get { return GetEffectiveAttribute(AttributeName.InputMask); }
        }

        string IPropertyInfoProvider.JustifyFormat
        {
            get { return GetEffectiveAttribute(AttributeName.JustifyFormat); }
        }

        string IPropertyInfoProvider.DomainProperty
        {
            get { return GetEffectiveAttribute(AttributeName.DomainProperty); }
        }

        string IPropertyInfoProvider.BoolFalseValue
        {
            get { return GetEffectiveAttribute(AttributeName.BoolFalseValue); }
        }

        string IPropertyInfoProvider.DefaultValue
        {
            get { return GetEffectiveAttribute(AttributeName.DefaultValue); }
        }

        string IPropertyInfoProvider.IsRequired
        {
            get { return GetEffectiveAttribute(AttributeName.IsRequired); }
        }

        /// <summary>
        /// Widens the short key sequence to int; 0 means the property is not a key.
        /// </summary>
        int IPropertyInfoProvider.KeySequence
        {
            get { return KeySequence; }
        }

        bool IPropertyInfoProvider.IsContainsRelationship
        {
            get { return (propertyImpl == PropertyImpl.Subcollection); }
        }

        #endregion

        #region Private Fields

        private string propertyName = string.Empty;
        /// <summary>
        /// An empty class name skips the property-class lookup in GetEffectiveAttribute.
        /// </summary>
        private string propertyClass = string.Empty;
        private Guid attributeSetId = Guid.Empty;
        private PropertyImpl propertyImpl;
        private string tableAlias = string.Empty;
        private string columnName = string.Empty;
        private short keySequence = 0;
        private bool pseudoKey = false;
        private string expression = string.Empty;
        private string subcollectionName = string.Empty;
        /// <summary>
        /// Null until EffectiveAttributes first builds it.
        /// </summary>
        private PropertyAttributes propertyAttributes = null;

        // lazy locks
        private readonly object propertyAttributesLock = new object();

        #endregion
    }
}
