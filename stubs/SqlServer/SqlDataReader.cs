// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): a reader over
// the result sets a command produced.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace System.Data.SqlClient
{
    internal sealed class ResultSet
    {
        public string[] Names;
        public string[] Types;
        public List<object[]> Rows = new List<object[]>();
    }

    public sealed class SqlDataReader : DbDataReader
    {
        private readonly List<ResultSet> results;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;
        private readonly int recordsAffected;

        internal SqlDataReader(List<ResultSet> results, int recordsAffected)
        {
            this.results = results;
            this.recordsAffected = recordsAffected;
        }

        private ResultSet Current
        {
            get { return resultIndex < results.Count ? results[resultIndex] : null; }
        }

        private object[] Row
        {
            get
            {
                if (Current == null || rowIndex < 0 || rowIndex >= Current.Rows.Count)
                    throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                return Current.Rows[rowIndex];
            }
        }

        public override bool Read()
        {
            if (closed || Current == null)
                return false;
            rowIndex++;
            return rowIndex < Current.Rows.Count;
        }

        public override bool NextResult()
        {
            resultIndex++;
            rowIndex = -1;
            return Current != null;
        }

        /// <summary>
        /// Only sets the flag that stops Read; GetValue, NextResult and the other getters still
        /// work afterwards, whereas SqlClient throws once the reader is closed.
        /// </summary>
        public override void Close() { closed = true; }
        public override bool IsClosed { get { return closed; } }
        public override int Depth { get { return 0; } }
        public override int RecordsAffected { get { return recordsAffected; } }
        public override bool HasRows { get { return Current != null && Current.Rows.Count > 0; } }
        public override int FieldCount { get { return Current == null ? 0 : Current.Names.Length; } }
        public override string GetName(int ordinal) { return Current.Names[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return Current.Types[ordinal]; }

        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(Current.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                throw new IndexOutOfRangeException(name);
            return i;
        }

        public override Type GetFieldType(int ordinal)
        {
            // The type comes from the first non-null value in the current result set, or is object
            // when every value is null; SqlClient reports the column's declared type.
            foreach (object[] row in Current.Rows)
                if (row[ordinal] != DBNull.Value)
                    return row[ordinal].GetType();
            return typeof(object);
        }

        public override object GetValue(int ordinal) { return Row[ordinal]; }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }

        public override bool IsDBNull(int ordinal) { return Row[ordinal] == DBNull.Value; }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        private object NotNull(int ordinal)
        {
            object value = Row[ordinal];
            if (value == DBNull.Value)
                throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
            return value;
        }

        /// <summary>
        /// These getters convert whatever value is stored, so GetInt32 on a string "5" gives 5;
        /// SqlClient throws InvalidCastException unless the column already has the requested type.
        /// </summary>
        public override string GetString(int ordinal) { return Convert.ToString(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(NotNull(ordinal), CultureInfo.InvariantCulture); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(NotNull(ordinal), CultureInfo.InvariantCulture); }
        /// <summary>
        /// SqlClient's GetChar throws NotSupportedException, while here it returns the first
        /// character of the value's text.
        /// </summary>
        public override char GetChar(int ordinal) { return GetString(ordinal)[0]; }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)SqlTypes.Convert(NotNull(ordinal), SqlDbType.DateTime); }
        public override Guid GetGuid(int ordinal) { return (Guid)SqlTypes.Convert(NotNull(ordinal), SqlDbType.UniqueIdentifier); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = (byte[])NotNull(ordinal);
            if (buffer == null)
                return data.Length;
            int n = (int)Math.Min(length, data.Length - dataOffset);
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = GetString(ordinal);
            if (buffer == null)
                return data.Length;
            int n = (int)Math.Min(length, data.Length - dataOffset);
            data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }
}
