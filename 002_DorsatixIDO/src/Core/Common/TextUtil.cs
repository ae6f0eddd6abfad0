/*
 * Turns CLR values into invariant text and parses such text back into a requested type.
 * MGType.ToInternal and FromInternal go through FormatNormalizedString and ParseNormalizedString.
 * Parsing picks its branch by the target type after stripping by-ref and Nullable wrappers. Each
 * numeric parse uses the invariant culture, so the result does not depend on the thread's culture.
 */
using System;
using System.Globalization;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Culture-invariant ("normalized") text forms of values: the form in which the runtime's values
    /// travel. Dates are yyyy-MM-dd HH:mm:ss.fff, GUIDs upper case, binary data Base64 and
    /// booleans 1 or 0.
    /// </summary>
    public static class TextUtil
    {
        public const string NormalizedDateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Tried in this order by TryParseExact: the normalized form first, then shorter or compact
        /// forms. The general invariant parse runs only if none of them matches.
        /// </summary>
        private static readonly string[] dateFormats = {
            NormalizedDateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss.fff", "yyyyMMdd HH:mm:ss", "yyyyMMdd" };

        public static int CompareNoCaseInv(string a, string b)
        {
            return string.Compare(a, b, true, CultureInfo.InvariantCulture);
        }

        public static bool IsEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string FormatNormalizedInt16(short value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatNormalizedInt32(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null and DBNull give an empty string.
        /// </summary>
        public static string FormatNormalizedString(object value)
        {
            // Null and DBNull both give an empty string, so an empty result alone cannot tell null
            // apart from an empty string.
            if (value == null || value == DBNull.Value)
                return string.Empty;
            if (value is string)
                return (string)value;
            if (value is DateTime)
                return ((DateTime)value).ToString(NormalizedDateFormat, CultureInfo.InvariantCulture);
            if (value is Guid)
                return ((Guid)value).ToString("D").ToUpperInvariant();
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is byte[])
                return Convert.ToBase64String((byte[])value);
            // Every numeric type lands here. Decimal 1.5 gives "1.5" under any thread culture,
            // where a comma-decimal culture would give "1,5".
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Parses normalized text into the given type (by-ref and Nullable types use their
        /// underlying type); false when the text is not a value of that type.
        /// </summary>
        public static bool ParseNormalizedString(string value, Type type, out object result)
        {
            result = null;
            if (value == null)
                return false;
            // A by-ref parameter type (int&) names its element type int, so ref and out parameters
            // parse like plain ones.
            if (type.IsByRef)
                type = type.GetElementType();
            // Nullable types parse as their underlying type, so int? takes the int branch.
            type = Nullable.GetUnderlyingType(type) ?? type;

            // Text needs no conversion for string or object, so it is returned as is, empty text
            // included.
            if (type == typeof(string) || type == typeof(object))
            {
                result = value;
                return true;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            bool ok = false;
            if (type == typeof(Guid))
            {
                Guid g;
                ok = Guid.TryParse(value, out g);
                result = g;
            }
            else if (type == typeof(DateTime))
            {
                DateTime d;
                // The exact formats are tried first. The general invariant parse is the fallback
                // for anything else it accepts.
                ok = DateTime.TryParseExact(value, dateFormats, inv, DateTimeStyles.None, out d)
                    || DateTime.TryParse(value, inv, DateTimeStyles.None, out d);
                result = d;
            }
            else if (type == typeof(bool))
            {
                ok = true;
                // Only "1", "0", "true" and "false" are accepted, the words in any case. "yes" or
                // "2" returns false.
                if (value == "1" || CompareNoCaseInv(value, "true") == 0)
                    result = true;
                else if (value == "0" || CompareNoCaseInv(value, "false") == 0)
                    result = false;
                else
                    ok = false;
            }
            else if (type == typeof(byte[]))
            {
                try
                {
                    // Convert.FromBase64String throws on bad input. The catch leaves ok false
                    // instead of passing the exception on.
                    result = Convert.FromBase64String(value);
                    ok = true;
                }
                catch (FormatException)
                {
                }
            }
            else if (type == typeof(int))
            {
                int i;
                // NumberStyles.Integer allows a sign and surrounding white space but no group
                // separators: " -12 " parses, "1,000" does not.
                ok = int.TryParse(value, NumberStyles.Integer, inv, out i);
                result = i;
            }
            else if (type == typeof(short))
            {
                short s;
                ok = short.TryParse(value, NumberStyles.Integer, inv, out s);
                result = s;
            }
            else if (type == typeof(byte))
            {
                byte b;
                ok = byte.TryParse(value, NumberStyles.Integer, inv, out b);
                result = b;
            }
            else if (type == typeof(long))
            {
                long l;
                ok = long.TryParse(value, NumberStyles.Integer, inv, out l);
                result = l;
            }
            else if (type == typeof(decimal))
            {
                decimal m;
                // NumberStyles.Float also takes a decimal point and an exponent: "1e3" gives 1000,
                // while "1,000" fails.
                ok = decimal.TryParse(value, NumberStyles.Float, inv, out m);
                result = m;
            }
            else if (type == typeof(double))
            {
                double f;
                ok = double.TryParse(value, NumberStyles.Float, inv, out f);
                result = f;
            }
            else if (type == typeof(float))
            {
                float f;
                ok = float.TryParse(value, NumberStyles.Float, inv, out f);
                result = f;
            }
            else
            {
                try
                {
                    // The fallback for other types. Any exception from ChangeType means the text
                    // is not a value of that type.
                    result = Convert.ChangeType(value, type, inv);
                    ok = true;
                }
                catch (Exception)
                {
                }
            }

            // TryParse leaves a default value such as 0 or an empty Guid in result. Clearing it
            // here makes a failure always come with a null result.
            if (!ok)
                result = null;
            return ok;
        }

        /// <summary>
        /// Parses normalized text as an int, or gives the default when it is not one.
        /// </summary>
        public static int ParseNormalizedString(string value, int defaultValue)
        {
            object result;
            // Text that is not an int gives the default: "abc" with default 5 returns 5.
            return ParseNormalizedString(value, typeof(int), out result) ? (int)result : defaultValue;
        }
    }

    /// <summary>
    /// Conversion between CLR values and the runtime's internal (normalized) text.
    /// </summary>
    public static class MGType
    {
        /// <summary>
        /// Null and DBNull give an empty string.
        /// </summary>
        public static string ToInternal(object value)
        {
            return TextUtil.FormatNormalizedString(value);
        }

        public static T FromInternal<T>(string value)
        {
            object result;
            // Unlike ParseNormalizedString, a failure here throws FormatException instead of
            // returning false.
            if (!TextUtil.ParseNormalizedString(value, typeof(T), out result))
                throw new FormatException(string.Format("'{0}' is not a valid {1} value.", value, typeof(T).Name));
            return (T)result;
        }

        public static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
