// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): the error
// types the project reads, raised with SQL Server's numbers and message texts.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Has only number, class, message and procedure, while SqlClient's SqlError also exposes
    /// State, Server, Source and LineNumber.
    /// </summary>
    public sealed class SqlError
    {
        internal SqlError(int number, byte errorClass, string message, string procedure)
        {
            Number = number;
            Class = errorClass;
            Message = message;
            Procedure = procedure;
        }

        public int Number { get; private set; }
        public byte Class { get; private set; }
        public string Message { get; private set; }
        public string Procedure { get; private set; }

        public override string ToString()
        {
            return typeof(SqlError).FullName + ": " + Message;
        }
    }

    public sealed class SqlErrorCollection : IEnumerable
    {
        private readonly List<SqlError> errors = new List<SqlError>();

        internal SqlErrorCollection(IEnumerable<SqlError> errors)
        {
            this.errors.AddRange(errors);
        }

        public int Count { get { return errors.Count; } }
        public SqlError this[int index] { get { return errors[index]; } }
        public IEnumerator GetEnumerator() { return errors.GetEnumerator(); }
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(SqlError error, Exception inner)
            : base(error.Message, inner)
        {
            // An exception here always carries exactly one error, while SqlClient's can carry
            // several.
            Errors = new SqlErrorCollection(new[] { error });
        }

        public SqlErrorCollection Errors { get; private set; }
        public int Number { get { return Errors[0].Number; } }
        public string Procedure { get { return Errors[0].Procedure; } }
        public byte Class { get { return Errors[0].Class; } }
    }

    public sealed class SqlInfoMessageEventArgs : EventArgs
    {
        internal SqlInfoMessageEventArgs(SqlErrorCollection errors)
        {
            Errors = errors;
        }

        public SqlErrorCollection Errors { get; private set; }
    }

    public delegate void SqlInfoMessageEventHandler(object sender, SqlInfoMessageEventArgs e);
}
