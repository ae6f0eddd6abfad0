// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): values are
// stored in SQLite and come back typed by each column's declared SQL Server type.
using System.Globalization;

namespace System.Data.SqlClient
{
    internal static class SqlTypes
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private static readonly string[] dateFormats = {
            DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF" };

        public static SqlDbType SqlDbTypeOf(object value)
        {
            if (value == null || value == DBNull.Value) return SqlDbType.NVarChar;
            if (value is int) return SqlDbType.Int;
            if (value is short) return SqlDbType.SmallInt;
            if (value is byte) return SqlDbType.TinyInt;
            if (value is long) return SqlDbType.BigInt;
            if (value is bool) return SqlDbType.Bit;
            if (value is decimal) return SqlDbType.Decimal;
            if (value is double) return SqlDbType.Float;
            if (value is float) return SqlDbType.Real;
            if (value is DateTime) return SqlDbType.DateTime;
            if (value is Guid) return SqlDbType.UniqueIdentifier;
            if (value is byte[]) return SqlDbType.VarBinary;
            return SqlDbType.NVarChar;
        }

        public static DbType DbTypeOf(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Int: return DbType.Int32;
                case SqlDbType.SmallInt: return DbType.Int16;
                case SqlDbType.TinyInt: return DbType.Byte;
                case SqlDbType.BigInt: return DbType.Int64;
                case SqlDbType.Bit: return DbType.Boolean;
                case SqlDbType.Decimal: return DbType.Decimal;
                case SqlDbType.Money:
                case SqlDbType.SmallMoney: return DbType.Currency;
                case SqlDbType.Float: return DbType.Double;
                case SqlDbType.Real: return DbType.Single;
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime: return DbType.DateTime;
                case SqlDbType.Date: return DbType.Date;
                case SqlDbType.DateTime2: return DbType.DateTime2;
                case SqlDbType.UniqueIdentifier: return DbType.Guid;
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp: return DbType.Binary;
                case SqlDbType.VarChar:
                case SqlDbType.Char:
                case SqlDbType.Text: return DbType.AnsiString;
                case SqlDbType.Variant: return DbType.Object;
                default: return DbType.String;
            }
        }

        public static SqlDbType SqlDbTypeOf(DbType type)
        {
            switch (type)
            {
                case DbType.Int32: return SqlDbType.Int;
                case DbType.Int16: return SqlDbType.SmallInt;
                case DbType.Byte: return SqlDbType.TinyInt;
                case DbType.Int64: return SqlDbType.BigInt;
                case DbType.Boolean: return SqlDbType.Bit;
                case DbType.Decimal: return SqlDbType.Decimal;
                case DbType.Currency: return SqlDbType.Money;
                case DbType.Double: return SqlDbType.Float;
                case DbType.Single: return SqlDbType.Real;
                case DbType.DateTime: return SqlDbType.DateTime;
                case DbType.Date: return SqlDbType.Date;
                case DbType.DateTime2: return SqlDbType.DateTime2;
                case DbType.Guid: return SqlDbType.UniqueIdentifier;
                case DbType.Binary: return SqlDbType.VarBinary;
                case DbType.AnsiString: return SqlDbType.VarChar;
                case DbType.Object: return SqlDbType.Variant;
                default: return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// SQL Server type name ("nvarchar(30)", "int", ...) to SqlDbType.
        /// </summary>
        public static SqlDbType SqlDbTypeFromName(string typeName)
        {
            string name = BaseName(typeName);
            switch (name)
            {
                case "": return SqlDbType.Variant;
                case "integer": return SqlDbType.Int;
                case "numeric": return SqlDbType.Decimal;
                case "sysname": return SqlDbType.NVarChar;
                case "sql_variant": return SqlDbType.Variant;
                case "rowversion": return SqlDbType.Timestamp;
            }
            SqlDbType type;
            return Enum.TryParse(name, true, out type) ? type : SqlDbType.Variant;
        }

        /// <summary>
        /// The type name without its length and attributes, lower case.
        /// </summary>
        public static string BaseName(string typeName)
        {
            string name = (typeName ?? string.Empty).Trim().ToLowerInvariant();
            int cut = name.IndexOfAny(new[] { '(', ' ' });
            return cut >= 0 ? name.Substring(0, cut) : name;
        }

        /// <summary>
        /// A value as it is given to SQLite.
        /// </summary>
        public static object ToSqlite(object value)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            // A DateTime keeps only milliseconds here, whereas SQL Server's datetime2 keeps up to
            // seven fractional digits.
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is Guid) return ((Guid)value).ToString("D").ToUpperInvariant();
            if (value is bool) return (bool)value ? 1L : 0L;
            // A decimal is stored as a double, so it can lose digits that SQL Server's exact
            // decimal type would keep.
            if (value is decimal) return (double)(decimal)value;
            if (value is byte || value is short || value is int) return System.Convert.ToInt64(value);
            return value;
        }

        /// <summary>
        /// A value read from SQLite, typed by the column's declared SQL Server type; values that
        /// do not fit the type come back as stored.
        /// </summary>
        public static object FromSqlite(object raw, string declaredType)
        {
            if (raw == null || raw == DBNull.Value)
                return DBNull.Value;
            string name = BaseName(declaredType);
            switch (name)
            {
                case "integer":
                case "":
                    if (raw is long)
                    {
                        long l = (long)raw;
                        return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                    }
                    return raw;
                case "real":
                case "text":
                case "blob":
                    return raw;
            }
            return Convert(raw, SqlDbTypeFromName(name));
        }

        /// <summary>
        /// A value converted to the CLR type of a SQL Server type.
        /// </summary>
        public static object Convert(object raw, SqlDbType type)
        {
            if (raw == null || raw == DBNull.Value)
                return DBNull.Value;
            CultureInfo inv = CultureInfo.InvariantCulture;
            try
            {
                switch (type)
                {
                    case SqlDbType.Int: return System.Convert.ToInt32(raw, inv);
                    case SqlDbType.SmallInt: return System.Convert.ToInt16(raw, inv);
                    case SqlDbType.TinyInt: return System.Convert.ToByte(raw, inv);
                    case SqlDbType.BigInt: return System.Convert.ToInt64(raw, inv);
                    case SqlDbType.Bit: return System.Convert.ToInt64(raw, inv) != 0;
                    case SqlDbType.Decimal:
                    case SqlDbType.Money:
                    case SqlDbType.SmallMoney: return System.Convert.ToDecimal(raw, inv);
                    case SqlDbType.Float: return System.Convert.ToDouble(raw, inv);
                    case SqlDbType.Real: return System.Convert.ToSingle(raw, inv);
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.Date:
                    case SqlDbType.DateTime2:
                        if (raw is DateTime) return raw;
                        return DateTime.ParseExact(raw.ToString(), dateFormats, inv, DateTimeStyles.None);
                    case SqlDbType.UniqueIdentifier:
                        if (raw is Guid) return raw;
                        if (raw is byte[]) return new Guid((byte[])raw);
                        return Guid.Parse(raw.ToString());
                    case SqlDbType.Binary:
                    case SqlDbType.VarBinary:
                    case SqlDbType.Image:
                    case SqlDbType.Timestamp:
                        return raw is string ? System.Text.Encoding.UTF8.GetBytes((string)raw) : raw;
                    case SqlDbType.Variant:
                        return raw;
                    default:
                        if (raw is byte[]) return raw;
                        return System.Convert.ToString(raw, inv);
                }
            }
            catch (FormatException)
            {
                return raw;
            }
            catch (OverflowException)
            {
                return raw;
            }
            catch (InvalidCastException)
            {
                return raw;
            }
        }
    }
}
