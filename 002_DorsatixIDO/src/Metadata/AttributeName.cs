/*
 * Defines a fixed set of metadata attribute names as single shared objects, one per name, each
 * wrapping its text and returning it from ToString. A private nested dictionary is filled once
 * with every one of the 23 names, keyed by that text, and AttributeNames exposes its keys. Because
 * the constructor is private, callers can only obtain the predefined instances. Those instances
 * can therefore be compared by reference, since the class does not override Equals.
 */
using System.Collections.Generic;

namespace Dorsatix.IDO.Metadata
{
    public class AttributeName
    {
        /// <summary>
        /// Registry of all defined names. Its single instance is built by the nested type's own
        /// static initializer, the first time Instance is read, which happens through
        /// AttributeNames.
        /// </summary>
        private class AttributeNameMap : Dictionary<string, AttributeName>
        {
            /// <summary>
            /// Each key is the instance's own ToString text, so the key and the value always agree.
            /// Keys use the default Dictionary comparer, which is case-sensitive, so "DataType" is
            /// present but "datatype" is not. Adding a new attribute needs both a static field and
            /// property below and a line here, or AttributeNames will not list it.
            /// </summary>
            private AttributeNameMap()
            {
                this[AttributeName.DataType.ToString()] = AttributeName.dataType;
                this[AttributeName.DataLength.ToString()] = AttributeName.dataLength;
                this[AttributeName.IsRequired.ToString()] = AttributeName.isRequired;
                this[AttributeName.DomainProperty.ToString()] = AttributeName.domainProperty;
                this[AttributeName.CaseFormat.ToString()] = AttributeName.caseFormat;
                this[AttributeName.BoolTrueValue.ToString()] = AttributeName.boolTrueValue;
                this[AttributeName.DateFormat.ToString()] = AttributeName.dateFormat;
                this[AttributeName.JustifyFormat.ToString()] = AttributeName.justifyFormat;
                this[AttributeName.DisplayDecimalPos.ToString()] = AttributeName.displayDecimalPos;
                this[AttributeName.BoolFalseValue.ToString()] = AttributeName.boolFalseValue;
                this[AttributeName.DomainIDOName.ToString()] = AttributeName.domainIDOName;
                this[AttributeName.ColumnDataType.ToString()] = AttributeName.columnDataType;
                this[AttributeName.DefaultValue.ToString()] = AttributeName.defaultValue;
                this[AttributeName.InputMask.ToString()] = AttributeName.inputMask;
                this[AttributeName.InputMaskPrompt.ToString()] = AttributeName.inputMaskPrompt;
                this[AttributeName.DomainListProperties.ToString()] = AttributeName.domainListProperties;
                this[AttributeName.DataDecimalPos.ToString()] = AttributeName.dataDecimalPos;
                this[AttributeName.IsRORecordFlag.ToString()] = AttributeName.isRORecordFlag;
                this[AttributeName.IsReadOnly.ToString()] = AttributeName.isReadOnly;
                this[AttributeName.BinaryDataFormat.ToString()] = AttributeName.binaryDataFormat;
                this[AttributeName.LabelStringID.ToString()] = AttributeName.labelStringID;
                this[AttributeName.DefaultIMECharset.ToString()] = AttributeName.defaultIMECharset;
                this[AttributeName.IsHtml.ToString()] = AttributeName.isHtml;
            }

            public static AttributeNameMap Instance
            {
                get { return instance; }
            }
            /// <summary>
            /// Reading AttributeName.DataType and the other properties in the constructor forces
            /// AttributeName's static fields to be initialized first, so no entry in the map is
            /// null.
            /// </summary>
            private static AttributeNameMap instance = new AttributeNameMap();
        }

        /// <summary>
        /// The text passed at construction; ToString returns it unchanged.
        /// </summary>
        private readonly string attrName;

        /// <summary>
        /// Private, so the 23 static fields below are the only instances that can ever exist.
        /// </summary>
        private AttributeName(string attrName)
        {
            this.attrName = attrName;
        }

        static readonly object allAttributesLock = new object();

        /// <summary>
        /// Each name follows the same pattern: a static read-only field holds the single instance
        /// and a property returns it. The field's string must match the property name, because that
        /// string is what ToString returns and what the map uses as its key.
        /// </summary>
        public static AttributeName DataType
        {
            get { return dataType; }
        }
        static readonly AttributeName dataType = new AttributeName("DataType");

        public static AttributeName DataLength
        {
            get { return dataLength; }
        }
        static readonly AttributeName dataLength = new AttributeName("DataLength");

        public static AttributeName IsRequired
        {
            get { return isRequired; }
        }
        static readonly AttributeName isRequired = new AttributeName("IsRequired");

        public static AttributeName DomainProperty
        {
            get { return domainProperty; }
        }
        static readonly AttributeName domainProperty = new AttributeName("DomainProperty");

        public static AttributeName CaseFormat
        {
            get { return caseFormat; }
        }
        static readonly AttributeName caseFormat = new AttributeName("CaseFormat");

        public static AttributeName BoolTrueValue
        {
            get { return boolTrueValue; }
        }
        static readonly AttributeName boolTrueValue = new AttributeName("BoolTrueValue");

        public static AttributeName DateFormat
        {
            get { return dateFormat; }
        }
        static readonly AttributeName dateFormat = new AttributeName("DateFormat");

        public static AttributeName JustifyFormat
        {
            get { return justifyFormat; }
        }
        static readonly AttributeName justifyFormat = new AttributeName("JustifyFormat");

        public static AttributeName DisplayDecimalPos
        {
            get { return displayDecimalPos; }
        }
        static readonly AttributeName displayDecimalPos = new AttributeName("DisplayDecimalPos");

        public static AttributeName BoolFalseValue
        {
            get { return boolFalseValue; }
        }
        static readonly AttributeName boolFalseValue = new AttributeName("BoolFalseValue");

        public static AttributeName DomainIDOName
        {
            get { return domainIDOName; }
        }
        static readonly AttributeName domainIDOName = new AttributeName("DomainIDOName");

        public static AttributeName ColumnDataType
        {
            get { return columnDataType; }
        }
        static readonly AttributeName columnDataType = new AttributeName("ColumnDataType");

        public static AttributeName DefaultValue
        {
            get { return defaultValue; }
        }
        static readonly AttributeName defaultValue = new AttributeName("DefaultValue");

        public static AttributeName InputMask
        {
            get { return inputMask; }
        }
        static readonly AttributeName inputMask = new AttributeName("InputMask");

        public static AttributeName InputMaskPrompt
        {
            get { return inputMaskPrompt; }
        }
        static readonly AttributeName inputMaskPrompt = new AttributeName("InputMaskPrompt");

        public static AttributeName DomainListProperties
        {
            get { return domainListProperties; }
        }
        static readonly AttributeName domainListProperties = new AttributeName("DomainListProperties");

        public static AttributeName DataDecimalPos
        {
            get { return dataDecimalPos; }
        }
        static readonly AttributeName dataDecimalPos = new AttributeName("DataDecimalPos");

        public static AttributeName IsRORecordFlag
        {
            get { return isRORecordFlag; }
        }
        static readonly AttributeName isRORecordFlag = new AttributeName("IsRORecordFlag");

        public static AttributeName IsReadOnly
        {
            get { return isReadOnly; }
        }
        static readonly AttributeName isReadOnly = new AttributeName("IsReadOnly");

        public static AttributeName BinaryDataFormat
        {
            get { return binaryDataFormat; }
        }
        static readonly AttributeName binaryDataFormat = new AttributeName("BinaryDataFormat");

        public static AttributeName LabelStringID
        {
            get { return labelStringID; }
        }
        static readonly AttributeName labelStringID = new AttributeName("LabelStringID");

        public static AttributeName DefaultIMECharset
        {
            get { return defaultIMECharset; }
        }
        static readonly AttributeName defaultIMECharset = new AttributeName("DefaultIMECharset");

        public static AttributeName IsHtml
        {
            get { return isHtml; }
        }
        static readonly AttributeName isHtml = new AttributeName("IsHtml");

        /// <summary>
        /// Gives the attribute's text, for example "DataType" for AttributeName.DataType.
        /// </summary>
        public override string ToString()
        {
            return attrName;
        }

        public static AttributeName FromString(string name)
        {
            return null;
        }

        /// <summary>
        /// Returns the map's live key collection instead of a copy.
        /// </summary>
        public static IEnumerable<string> AttributeNames
        {
            get { return AttributeNameMap.Instance.Keys; }
        }
    }
}
