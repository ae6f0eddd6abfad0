using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using Dorsatix.Core.Configuration;

namespace Dorsatix.IDO
{
    /// <summary>
    /// Database access for a connection profile. The connection is opened on first use, inside
    /// whatever transaction scope is then current, and OnConnectionOpened runs once it is open.
    /// </summary>
    public class SqlDb : IDisposable
    {
        private readonly ConnectionOptions options;
        private SqlConnection connection;

        public SqlDb(ConnectionProfile profile)
            : this(profile, (ConnectionOptions)0)
        {
        }

        public SqlDb(ConnectionProfile profile, ConnectionOptions options)
        {
            Profile = profile;
            this.options = options;
        }

        public ConnectionProfile Profile { get; private set; }

        public SqlConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    connection = new SqlConnection(ConnectionStringFromProfile(Profile, options));
                    connection.Open();
                    OnConnectionOpened();
                }
                return connection;
            }
        }

        protected virtual void OnConnectionOpened()
        {
        }

        /// <summary>
        /// A new open connection for the profile; the caller disposes it.
        /// </summary>
        public static SqlConnection ConnectionFromProfile(ConnectionProfile profile)
        {
            SqlConnection con = new SqlConnection(ConnectionStringFromProfile(profile, (ConnectionOptions)0));
            con.Open();
            return con;
        }

        public static string ConnectionStringFromProfile(ConnectionProfile profile, ConnectionOptions options)
        {
            System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
            builder["Data Source"] = profile.Server;
            builder["Initial Catalog"] = profile.Database;
            builder["Connect Timeout"] = profile.DBTimeout;
            if ((options & ConnectionOptions.EnsureIsoLevel) == ConnectionOptions.EnsureIsoLevel)
                builder["Pooling"] = false;
            return builder.ConnectionString;
        }

        public SqlCommand CreateCommand()
        {
            return Connection.CreateCommand();
        }

        /// <summary>
        /// A command for the stored procedure, with its parameters; parameter 0 is the return
        /// value.
        /// </summary>
        public virtual SqlCommand CreateStoredProcCmd(string spName)
        {
            SqlCommand cmd = Connection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = spName;
            SqlCommandBuilder.DeriveParameters(cmd);
            return cmd;
        }

        /// <summary>
        /// As CreateStoredProcCmd(spName), with parameters 1, 2, ... set from args in order.
        /// </summary>
        public SqlCommand CreateStoredProcCmd(string spName, params object[] args)
        {
            SqlCommand cmd = CreateStoredProcCmd(spName);
            object[] values = args ?? new object[] { null };
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters[i + 1].Value = values[i] ?? DBNull.Value;
            return cmd;
        }

        public static TransactionScope CreateSuppressTransactionScope()
        {
            return new TransactionScope(TransactionScopeOption.Suppress);
        }

        /// <summary>
        /// A transaction scope that this object's commands take part in: a connection already
        /// open is closed, to be opened again inside the scope.
        /// </summary>
        public TransactionScope CreateTransactionScope(TransactionScopeOption option)
        {
            TransactionOptions transactionOptions = new TransactionOptions();
            transactionOptions.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;
            transactionOptions.Timeout = TransactionManager.MaximumTimeout;
            TransactionScope scope = new TransactionScope(option, transactionOptions);
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
            return scope;
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
