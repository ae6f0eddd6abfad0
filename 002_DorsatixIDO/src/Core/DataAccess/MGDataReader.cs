/*
 * Wraps a data reader so callers read typed column values by ordinal. The plain getters pass
 * straight to the wrapped reader. The nullable getters and the instance GetValue go through the
 * static GetValue, which maps DBNull to a default and otherwise casts or converts the stored
 * value.
 */
using System;
using System.Data;
using System.Globalization;

namespace Dorsatix.Core.DataAccess
{
    /// <summary>
    /// Reader wrapper with typed, null-tolerant getters.
    /// </summary>
    public class MGDataReader : IDisposable
    {
        private readonly IDataReader reader;

        public MGDataReader(IDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read() { return reader.Read(); }
        public void Close() { reader.Close(); }
        public void Dispose() { reader.Dispose(); }
        public bool IsDBNull(int i) { return reader.IsDBNull(i); }
        public string GetString(int i) { return reader.GetString(i); }
        public int GetInt32(int i) { return reader.GetInt32(i); }
        public short GetInt16(int i) { return reader.GetInt16(i); }
        public byte GetByte(int i) { return reader.GetByte(i); }
        public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }

        public string GetNullableString(int i, string defaultValue)
        {
            return GetValue<string>(i, defaultValue);
        }

        public short? GetNullableInt16(int i)
        {
            // The DBNull test comes first so a missing value yields null; GetValue alone would
            // return its 0 default, which a stored zero also gives.
            return reader.IsDBNull(i) ? (short?)null : GetValue<short>(i, 0);
        }

        public byte? GetNullableByte(int i)
        {
            return reader.IsDBNull(i) ? (byte?)null : GetValue<byte>(i, 0);
        }

        public T GetValue<T>(int i, T defaultValue)
        {
            return GetValue<T>(reader, i, defaultValue);
        }

        /// <summary>
        /// The column value converted to T, or the default when it is DBNull.
        /// </summary>
        public static T GetValue<T>(IDataReader reader, int i, T defaultValue)
        {
            if (reader.IsDBNull(i))
                return defaultValue;
            object value = reader.GetValue(i);
            if (value is T)
                return (T)value;
            // Reached when the stored type differs from T, and uses invariant culture. For
            // example, an Int32 column holding 7 read as short becomes 7, while a value outside
            // the target's range makes Convert.ChangeType throw OverflowException.
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
