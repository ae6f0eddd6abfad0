using System;
using System.Collections.Generic;
using Dorsatix.IDO;
using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;


namespace Dorsatix.IDO.Metadata
{
    /// <summary>
    /// Provides the definition of the UserDefinedFields table and its virtual properties.
    /// </summary>
    internal static class UserDefinedFieldsHelper 
    {
        // The alias of the UDF table
        public const string UDFTableAlias = "__udf";

        // The table name of the UDF table
        public const string UDFTable = "UserDefinedFields";

        // The IDO name of the virtual base UDF table
        public const string IDOName = "UserDefinedFields";

        /// <summary>
        /// Built once in the static constructor and shared by every caller; callers receive the
        /// same instances, so changes made through them are seen process-wide.
        /// </summary>
        private static Table udfTableDef;
        private static List<Property> udfPropertyDefs;

        public static Table UDFTableDef
        {
            get { return udfTableDef; }
        }

        public static List<Property> UDFPropertyDefs
        {
            get { return udfPropertyDefs; }
        }

        /// <summary>
        /// Runs once, before first use of any member. Property order in the list follows the order
        /// of the Add calls below, so anything that walks the list sees short text, medium text,
        /// long text, dates, integers, decimals, then the two implementation columns.
        /// </summary>
        static UserDefinedFieldsHelper()
        {
            // Create the UDF table
            udfTableDef = new Table(UDFTable, UDFTableAlias);
            // Outer join so that a base row with no matching UDF row is still returned, with every
            // UDF property null.
            udfTableDef.JoinType = TableJoinType.Outer;
            udfTableDef.TableType = TableType.SpecialBase;

            // Create the UDF properties
            udfPropertyDefs = new List<Property>();

            // Arguments are property name, physical column, data type, maximum length and
            // read-only. Length only matters for the String types; the other types pass 0.
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText1", "UDFVCSD1", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText2", "UDFVCSD2", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText3", "UDFVCSD3", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText4", "UDFVCSD4", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText5", "UDFVCSD5", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText6", "UDFVCSD6", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFShortText7", "UDFVCSD7", "String", 35, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText1", "UDFVCMD1", "String", 80, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText2", "UDFVCMD2", "String", 80, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText3", "UDFVCMD3", "String", 80, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText4", "UDFVCMD4", "String", 80, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText5", "UDFVCMD5", "String", 80, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFMediumText6", "UDFVCMD6", "String", 80, false));
            // Long text fields allow 255 characters, against 35 for short and 80 for medium.
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFLongText1", "UDFVCLD1", "String", 255, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFLongText2", "UDFVCLD2", "String", 255, false));

            // Add the named date fields
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime1", "UDFDT1", "Date", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime2", "UDFDT2", "Date", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime3", "UDFDT3", "Date", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime4", "UDFDT4", "Date", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime5", "UDFDT5", "Date", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDateTime6", "UDFDT6", "Date", 0, false));

            // Add the named integer fields
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger1", "UDFINT1", "Long Integer", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger2", "UDFINT2", "Long Integer", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger3", "UDFINT3", "Long Integer", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger4", "UDFINT4", "Long Integer", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger5", "UDFINT5", "Long Integer", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFInteger6", "UDFINT6", "Long Integer", 0, false));

            // Add the named decimal fields
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal1", "UDFNUM1", "Float", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal2", "UDFNUM2", "Float", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal3", "UDFNUM3", "Float", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal4", "UDFNUM4", "Float", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal5", "UDFNUM5", "Float", 0, false));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFDecimal6", "UDFNUM6", "Float", 0, false));

            // Create the implementation property references
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFRecordDate", "RecordDate", "Date", 0, true));
            udfPropertyDefs.Add(new UserDefinedFieldProperty("UDFRowPointer", "RowPointer", "GUID", 0, true));
        }

        /// <summary> 
        /// Represents a virtual property based on the base UserDefinedFields table.
        /// </summary>
        private class UserDefinedFieldProperty : Property
        {
            private string dataType;
            private int length;
            private bool readOnly;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="propertyName">The name of the property.</param>
            /// <param name="columnName">The column name of the mapped column.</param>
            /// <param name="dataType">The data type of the data.</param>
            /// <param name="length">The maximum length of the data.</param>
            /// <param name="readOnly">True if the data is read-only, false otherwise.</param>
            public UserDefinedFieldProperty(string propertyName, string columnName, string dataType, int length, bool readOnly)
                : base(propertyName, columnName, UDFTableAlias, 0)
            {
                // Marked Bound so the property maps straight to its column under the UDF alias
                // rather than being computed.
                this.Implementation = PropertyImpl.Bound;

                this.dataType = dataType;
                 
                this.length = length;
                this.readOnly = readOnly;
            }

            /// <summary>
            /// Gets the effective attribute value for the specified attribute name. 
            /// Only length, type, and read-only are answered; all other attributes return null.
            /// </summary>
            /// <param name="attrName">The requested attribute information.</param>
            /// <returns>The attribute value.</returns>
            public override string GetEffectiveAttribute(AttributeName attrName)
            {
                string result = null;

                // Length is returned in normalized text form, for example 35 becomes its
                // normalized Int32 string. Any attribute other than the three handled here yields
                // null.
                if (attrName == AttributeName.DataLength)
                    result = Core.Common.TextUtil.FormatNormalizedInt32(length);
                else if (attrName == AttributeName.DataType)
                    result = dataType;
                else if (attrName == AttributeName.IsReadOnly)
                    result = readOnly ? "1" : "0";

                return result;
            }
        }
    }
}
