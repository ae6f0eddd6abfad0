using System;
using System.Globalization;
using System.Text;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Formats values as T-SQL literals for SQL text built in code.
    /// </summary>
    public static class SqlLiteral
    {
        public static string Format(object value)
        {
            if (value == null || value == DBNull.Value || value is IDONull)
                return "NULL";
            if (value is string || value is char)
                return "N'" + value.ToString().Replace("'", "''") + "'";
            if (value is Guid || value is DateTime)
                return "'" + TextUtil.FormatNormalizedString(value) + "'";
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is byte[])
            {
                StringBuilder hex = new StringBuilder("0x");
                foreach (byte b in (byte[])value)
                    hex.Append(b.ToString("X2"));
                return hex.ToString();
            }
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return Format(value.ToString());
        }

        /// <summary>
        /// Formats a value given in internal text as a literal of the given type; the IDO null
        /// gives NULL.
        /// </summary>
        public static string Format(string internalValue, Type type)
        {
            if (IDONull.IsNull(internalValue))
                return "NULL";
            object value;
            if (!TextUtil.ParseNormalizedString(internalValue, type, out value))
                MGException.Throw("'{0}' is not a valid {1} value.", internalValue, type.Name);
            return Format(value);
        }
    }
}
