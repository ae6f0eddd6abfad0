/*
 * Parses a property's effective attribute strings into typed values once, in the constructor, and
 * exposes them read-only; Property.EffectiveAttributes creates and caches the instance. Each value
 * comes from the owning property's GetEffectiveAttribute, so overrides such as VirtualProperty's
 * fixed answers flow through unchanged. Missing string attributes become empty strings, missing
 * numbers stay zero, and boolean-like attributes become bits in AttributeFlags.
 */
using System;

using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata
{
    public class PropertyAttributes
    {
        #region Public Properties

        public DataType DataType
        {
            get { return dataType; }
        }

        public int DataLength
        {
            get { return dataLength; }
        }

        public string ColumnDataType
        {
            get { return columnDataType; }
        }

        public string LabelStringID
        {
            get { return labelStringID; }
        }

        public string DefaultValue
        {
            get { return defaultValue; }
        }

        public short DecimalPos
        {
            get { return decimalPos; }
        }

        public short DisplayDecimalPos
        {
            get { return displayDecimalPos; }
        }

        public DataFormat DataFormat
        {
            get { return dataFormat; }
        }
 
        public PropertyAttributeFlags AttributeFlags
        {
            get { return attributeFlags; }
        }

        public string DomainIDOName
        {
            get { return domainIDOName; }
        }
 
        public string DomainProperty
        {
            get { return domainProperty; }
        }

        public string DomainListProperties
        {
            get { return domainListProperties; }
        }

        public string InputMask
        {
            get { return inputMask; }
        }

        public string BoolTrueValue
        {
            get { return boolTrueValue; }
        }

        public string BoolFalseValue
        {
            get { return boolFalseValue; }
        }

        public string BinaryDataFormat
        {
            get { return binaryDataFormat; }
        }
 
        public string DefaultIMECharset
        {
            get { return defaultIMECharset; }
        }

        #endregion

        #region Constructor/Destructor

        public PropertyAttributes(Property property)
        {
            // The owner is kept because every later lookup in the constructor goes through it.
            ownedBy = property;

            // process datatype and datalength
            if (property.Implementation == PropertyImpl.Subcollection)
            {
                // blows up otherwise...
                dataType = Dorsatix.IDO.Metadata.DataType.Unknown;
            }
            else
            {
                // Every non-subcollection property must resolve a data type; a null here is
                // reported through MGException.Throw before parsing.
                String tempValue = ownedBy.GetEffectiveAttribute(AttributeName.DataType);
                if (tempValue == null)
                {
                    MGException.Throw(
                        string.Format("Missing property data type for {0}.{1}.", ownedBy.OwnedBy,
                                      ownedBy.Name));
                }
                // DataType.Parse converts the attribute text into the DataType value that ClrType
                // and SqlDbType later check.
                dataType = Dorsatix.IDO.Metadata.DataType.Parse(tempValue);

                // if no data length, this is ok, we'll default to zero...
                tempValue = ownedBy.GetEffectiveAttribute(AttributeName.DataLength);
                if (tempValue != null)
                {
                    // int.Parse throws FormatException on text that is not an integer, so a
                    // malformed length stops construction.
                    dataLength = int.Parse(tempValue);
                }
            }

            // process string attributes
            GetEffectiveStringValue(AttributeName.ColumnDataType, out columnDataType);
            GetEffectiveStringValue(AttributeName.LabelStringID, out labelStringID);
            GetEffectiveStringValue(AttributeName.DefaultValue, out defaultValue);
            GetEffectiveStringValue(AttributeName.DomainIDOName, out domainIDOName);
            GetEffectiveStringValue(AttributeName.DomainProperty, out domainProperty);
            GetEffectiveStringValue(AttributeName.DomainListProperties, out domainListProperties);
            GetEffectiveStringValue(AttributeName.InputMask, out inputMask);
            GetEffectiveStringValue(AttributeName.BoolTrueValue, out boolTrueValue);
            GetEffectiveStringValue(AttributeName.BoolFalseValue, out boolFalseValue);
            GetEffectiveStringValue(AttributeName.BinaryDataFormat, out binaryDataFormat);
            GetEffectiveStringValue(AttributeName.DefaultIMECharset, out defaultIMECharset);

            // process decimalpos attribute
            string attrValue = ownedBy.GetEffectiveAttribute(AttributeName.DataDecimalPos);
            if (attrValue != null)
            {
                // short.Parse accepts values up to 32767; larger or non-numeric text throws and
                // aborts construction.
                decimalPos = short.Parse(attrValue);
            }

            attrValue = ownedBy.GetEffectiveAttribute(AttributeName.DisplayDecimalPos);
            if (attrValue != null)
            {
                displayDecimalPos = short.Parse(attrValue);
            }

            // process other attributes
            attrValue = ownedBy.GetEffectiveAttribute(AttributeName.IsRequired);
            // Only an explicit "0" marks the property nullable; a missing IsRequired attribute
            // leaves it non-nullable.
            if (attrValue == "0")
            {
                attributeFlags |= PropertyAttributeFlags.Nullable;
            }

            attrValue = ownedBy.GetEffectiveAttribute(AttributeName.IsReadOnly);
            // IsReadOnly and IsRORecordFlag each set their flag only for the exact text "1".
            if (attrValue == "1")
            {
                attributeFlags |= PropertyAttributeFlags.ReadOnly;
            }

            attrValue = ownedBy.GetEffectiveAttribute(AttributeName.IsRORecordFlag);
            if (attrValue == "1")
            {
                attributeFlags |= PropertyAttributeFlags.ReadOnlyRecordFlag;
            }

            attrValue = ownedBy.GetEffectiveAttribute(AttributeName.CaseFormat);
            // Only an upper-case "U" sets Uppercase; other case formats add no flag.
            if (attrValue == "U")
            {
                attributeFlags |= PropertyAttributeFlags.Uppercase;
            }

            // PseudoKey comes from the property itself, not from an attribute lookup.
            if (ownedBy.PseudoKey)
            {
                attributeFlags |= PropertyAttributeFlags.PseudoKey;
            }
        }

        #endregion

        #region Protected/Private Methods

        /// <summary>
        /// For example, an absent InputMask stores "" rather than null, so none of the eleven
        /// string attributes filled this way is left null.
        /// </summary>
        private void GetEffectiveStringValue(AttributeName attrName, out string attrValue)
        {
            string tempString = ownedBy.GetEffectiveAttribute(attrName);
            attrValue = (tempString == null) ? string.Empty : tempString;
        }

        #endregion

        #region Private Fields

        private Property ownedBy;
        private DataType dataType;
        /// <summary>
        /// Stays 0 for subcollections and when no DataLength attribute resolves.
        /// </summary>
        private int dataLength = 0;
        private string columnDataType = string.Empty;
        private string labelStringID = string.Empty;
        private string defaultValue = string.Empty;
        private short decimalPos = 0;
        private short displayDecimalPos = 0;
        private DataFormat dataFormat;
        /// <summary>
        /// Starts with no bits set; the constructor ORs in Nullable, ReadOnly, ReadOnlyRecordFlag,
        /// Uppercase and PseudoKey as their attributes allow. With IsReadOnly "1" and CaseFormat
        /// "U" the result is ReadOnly | Uppercase.
        /// </summary>
        private PropertyAttributeFlags attributeFlags;
        private string domainIDOName;
        private string domainProperty;
        private string domainListProperties;
        private string inputMask;
        private string boolTrueValue;
        private string boolFalseValue;
        private string binaryDataFormat;
        private string defaultIMECharset;

        #endregion
    }
}
