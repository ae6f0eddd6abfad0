// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): command
// parameters and their collection.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter : DbParameter, ICloneable
    {
        private SqlDbType sqlDbType = SqlDbType.NVarChar;
        private bool typeSet;
        private string parameterName = string.Empty;

        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
            : this(parameterName, dbType)
        {
            Size = size;
        }

        public override string ParameterName
        {
            get { return parameterName; }
            set { parameterName = value ?? string.Empty; }
        }

        /// <summary>
        /// Until it is set, the type follows the value.
        /// </summary>
        public SqlDbType SqlDbType
        {
            get { return typeSet ? sqlDbType : SqlTypes.SqlDbTypeOf(Value); }
            set
            {
                sqlDbType = value;
                typeSet = true;
            }
        }

        public override DbType DbType
        {
            get { return SqlTypes.DbTypeOf(SqlDbType); }
            set { SqlDbType = SqlTypes.SqlDbTypeOf(value); }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            typeSet = false;
        }

        object ICloneable.Clone()
        {
            SqlParameter copy = (SqlParameter)MemberwiseClone();
            return copy;
        }

        internal string BindName
        {
            get { return "@" + parameterName.TrimStart('@'); }
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        internal SqlParameterCollection()
        {
        }

        public new SqlParameter this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public new SqlParameter this[string parameterName]
        {
            get
            {
                int i = IndexOf(parameterName);
                if (i < 0)
                    throw new IndexOutOfRangeException(string.Format("An SqlParameter with ParameterName '{0}' is not contained by this SqlParameterCollection.", parameterName));
                return items[i];
            }
            // An unknown name gives index -1 here and so ArgumentOutOfRangeException, as it does
            // for RemoveAt and SetParameter by name, where SqlClient throws
            // IndexOutOfRangeException.
            set { items[IndexOf(parameterName)] = value; }
        }

        public SqlParameter Add(SqlParameter value)
        {
            // Adds without checks, while SqlClient throws on a null parameter or on one already
            // held by another collection.
            items.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter(parameterName, sqlDbType, size));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public void CopyTo(SqlParameter[] array, int index)
        {
            items.CopyTo(array, index);
        }

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return ((ICollection)items).SyncRoot; } }

        public override int Add(object value)
        {
            // A null is added as is, where SqlClient throws ArgumentNullException.
            items.Add((SqlParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((SqlParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return this[parameterName]; }
        public override int IndexOf(object value) { return items.IndexOf((SqlParameter)value); }

        /// <summary>
        /// Names match without case, with or without the leading @.
        /// </summary>
        public override int IndexOf(string parameterName)
        {
            string name = (parameterName ?? string.Empty).TrimStart('@');
            return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) { items.Insert(index, (SqlParameter)value); }
        public override void Remove(object value) { items.Remove((SqlParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override void SetParameter(int index, DbParameter value) { items[index] = (SqlParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = (SqlParameter)value; }
    }
}
