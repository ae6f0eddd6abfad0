/*
 * Translates type descriptions between SQL Server type names, SqlDbType, DbType, CLR types and IDO
 * data type names. A column's type name can be turned into a SqlDbType, and from there into an IDO
 * type name. That name leads back to a SqlDbType or a CLR type. The mappings are not inverses of
 * each other, so a type can change on a round trip.
 */
using System;
using System.Data;

namespace Dorsatix.Core.Common
{
    /// <summary>
    /// Mappings between SQL Server type names, SqlDbType, DbType, CLR types and the data type
    /// names of IDO properties ("String", "Long Integer", ...).
    /// </summary>
    public static class TypeUtil
    {
        public static bool IsNullableCLRValueType(Type type)
        {
            return Nullable.GetUnderlyingType(type) != null;
        }

        public static SqlDbType SqlDbTypeFromSqlTypeName(string name)
        {
            // Trimming, lower-casing and cutting at the parenthesis removes size or precision.
            // "NVARCHAR(50)" becomes "nvarchar" and "decimal (18, 2)" becomes "decimal".
            string typeName = (name ?? string.Empty).Trim().ToLowerInvariant();
            int paren = typeName.IndexOf('(');
            if (paren >= 0)
                typeName = typeName.Substring(0, paren).Trim();
            switch (typeName)
            {
                case "numeric": return SqlDbType.Decimal;
                case "sql_variant": return SqlDbType.Variant;
                case "rowversion": return SqlDbType.Timestamp;
                case "sysname": return SqlDbType.NVarChar;
                case "integer": return SqlDbType.Int;
            }
            SqlDbType type;
            // The parse ignores case, so "datetime2" gives SqlDbType.DateTime2 and
            // "uniqueidentifier" gives UniqueIdentifier.
            if (Enum.TryParse<SqlDbType>(typeName, true, out type))
                return type;
            // Any name still unknown becomes Variant. Variant has no IDO type, so
            // DorsatixTypeExistsForSqlDbType reports false for it.
            return SqlDbType.Variant;
        }

        public static bool DorsatixTypeExistsForSqlDbType(SqlDbType type)
        {
            return DorsatixTypeFromSqlDbType(type) != null;
        }

        /// <summary>
        /// Null for SQL types that no IDO data type stands for.
        /// </summary>
        public static string DorsatixTypeFromSqlDbType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.VarChar:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.NText:
                    return "String";
                case SqlDbType.Int:
                    return "Long Integer";
                case SqlDbType.SmallInt:
                    return "Short Integer";
                case SqlDbType.TinyInt:
                // Bit becomes "Byte", and that maps back to TinyInt, not Bit.
                case SqlDbType.Bit:
                    return "Byte";
                // BigInt becomes "Decimal", and that maps back to SqlDbType.Decimal and to a CLR
                // decimal.
                case SqlDbType.BigInt:
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    return "Decimal";
                case SqlDbType.Float:
                case SqlDbType.Real:
                    return "Float";
                // All four date kinds come back as SqlDbType.DateTime through
                // SqlDbTypeFromDorsatixType.
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Date:
                case SqlDbType.DateTime2:
                    return "Date";
                case SqlDbType.UniqueIdentifier:
                    return "GUID";
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                case SqlDbType.Image:
                    return "Binary";
                default:
                    return null;
            }
        }

        public static SqlDbType SqlDbTypeFromDorsatixType(string dorsatixType)
        {
            // The switch is case-sensitive. "String", any unknown name and a misspelling such as
            // "long integer" all fall to NVarChar.
            switch (dorsatixType)
            {
                case "Long Integer": return SqlDbType.Int;
                case "Short Integer": return SqlDbType.SmallInt;
                case "Byte": return SqlDbType.TinyInt;
                case "Decimal": return SqlDbType.Decimal;
                case "Float": return SqlDbType.Float;
                case "Date": return SqlDbType.DateTime;
                case "GUID": return SqlDbType.UniqueIdentifier;
                case "Binary": return SqlDbType.VarBinary;
                default: return SqlDbType.NVarChar;
            }
        }

        public static Type TypeFromDorsatixType(string dorsatixType)
        {
            switch (dorsatixType)
            {
                case "Long Integer": return typeof(int);
                case "Short Integer": return typeof(short);
                case "Byte": return typeof(byte);
                case "Decimal": return typeof(decimal);
                // "Float" gives double, matching SqlDbType.Float, which is 8 bytes.
                case "Float": return typeof(double);
                case "Date": return typeof(DateTime);
                case "GUID": return typeof(Guid);
                case "Binary": return typeof(byte[]);
                // "String" and any unknown or null name give string.
                default: return typeof(string);
            }
        }

        public static Type TypeFromDbType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.Int32: return typeof(int);
                case DbType.Int16: return typeof(short);
                case DbType.Byte: return typeof(byte);
                // Unlike the IDO path, where BigInt becomes "Decimal", a DbType.Int64 gives long
                // here.
                case DbType.Int64: return typeof(long);
                case DbType.Boolean: return typeof(bool);
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric: return typeof(decimal);
                case DbType.Double: return typeof(double);
                case DbType.Single: return typeof(float);
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2: return typeof(DateTime);
                case DbType.Guid: return typeof(Guid);
                case DbType.Binary: return typeof(byte[]);
                case DbType.Object: return typeof(object);
                // DbType members not listed here, including the string kinds, give string.
                default: return typeof(string);
            }
        }
    }
}
