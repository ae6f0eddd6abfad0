// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): a connection
// opens the SQLite file named by the connection string's Initial Catalog (or Database), a path
// relative to the working directory; the server name is not used.
using System.Data.Common;
using System.IO;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string connectionString = string.Empty;
        private PhysicalSession session;
        private int spid;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public event SqlInfoMessageEventHandler InfoMessage;

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        public override string Database
        {
            get { return Setting("Initial Catalog", "Database") ?? string.Empty; }
        }

        public override string DataSource
        {
            get { return Setting("Data Source", "Server") ?? string.Empty; }
        }

        /// <summary>
        /// A fixed text here, even when closed; SqlClient gives the server's version number and
        /// throws on a closed connection.
        /// </summary>
        public override string ServerVersion { get { return "SQLite"; } }

        public override ConnectionState State
        {
            get { return session == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        internal PhysicalSession Session
        {
            get
            {
                if (session == null)
                    throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");
                return session;
            }
        }

        internal int Spid { get { return spid; } }

        public override void Open()
        {
            if (session != null)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string database = Database;
            string path = Path.GetFullPath(database);
            if (database.Length == 0 || !File.Exists(path))
                throw Errors.Create(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database), null, null);
            spid = SessionManager.AcquireSpid();
            try
            {
                session = SessionManager.Attach(path);
            }
            catch
            {
                SessionManager.ReleaseSpid(spid);
                throw;
            }
        }

        public override void Close()
        {
            if (session != null)
            {
                session.Release();
                session = null;
                SessionManager.ReleaseSpid(spid);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        public new SqlCommand CreateCommand()
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = this;
            return cmd;
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        public override void ChangeDatabase(string databaseName)
        {
            // Always throws here; SqlClient switches the open connection to the named database.
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Always throws, so BeginTransaction cannot start a local transaction as it can in
            // SqlClient.
            throw new NotSupportedException("Transactions come from System.Transactions.");
        }

        internal void RaiseInfoMessage(SqlError error)
        {
            SqlInfoMessageEventHandler handler = InfoMessage;
            if (handler != null)
                handler(this, new SqlInfoMessageEventArgs(new SqlErrorCollection(new[] { error })));
        }

        private string Setting(params string[] keys)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            foreach (string key in keys)
            {
                object value;
                if (builder.TryGetValue(key, out value))
                    return value.ToString();
            }
            return null;
        }
    }
}
