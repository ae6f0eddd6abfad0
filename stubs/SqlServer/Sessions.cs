// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): the SQLite
// connections behind SqlConnection objects and their part in System.Transactions.
//
// Every connection opened inside one ambient transaction shares one SQLite connection and
// transaction, committed or rolled back with it. A connection opened with no ambient transaction
// (or in a suppressed scope) gets its own SQLite connection, and a new transaction its own, so
// long as the thread does not itself hold a transaction on the same file: SQLite has one writer per
// file, so work that the thread would otherwise wait on forever runs on the connection of the
// thread's transaction (a new transaction as a savepoint in it).
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Transactions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class PhysicalSession
    {
        private int refCount;
        private Catalog catalog;
        private int tempCounter;

        public PhysicalSession(string filePath)
        {
            FilePath = filePath;
            DatabaseName = Path.GetFileNameWithoutExtension(filePath);
            SqliteConnectionStringBuilder csb = new SqliteConnectionStringBuilder();
            csb.DataSource = filePath;
            csb.Mode = SqliteOpenMode.ReadWrite;
            csb.Pooling = false;
            Connection = new SqliteConnection(csb.ToString());
            Connection.Open();
            Execute("PRAGMA journal_mode=WAL");
            Execute("PRAGMA busy_timeout=30000");
            Execute("PRAGMA foreign_keys=ON");
            RegisterFunctions();
        }

        public SqliteConnection Connection { get; private set; }
        public string FilePath { get; private set; }
        public string DatabaseName { get; private set; }

        /// <summary>
        /// The server process id of the SqlConnection whose command runs now (@@SPID).
        /// </summary>
        public int CurrentSpid { get; set; }

        public Catalog Catalog
        {
            get
            {
                if (catalog == null)
                    catalog = Catalog.Load(this);
                return catalog;
            }
        }

        public string NewTempName(string prefix)
        {
            return prefix + (++tempCounter).ToString(CultureInfo.InvariantCulture);
        }

        public void AddRef()
        {
            Interlocked.Increment(ref refCount);
        }

        public void Release()
        {
            if (Interlocked.Decrement(ref refCount) == 0)
                Connection.Dispose();
        }

        public void Execute(string sql)
        {
            using (SqliteCommand cmd = Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private void RegisterFunctions()
        {
            // getdate returns text formatted with SqlTypes.DateFormat, and newid returns
            // upper-case text, unlike SQL Server, whose GETDATE and NEWID return datetime and
            // uniqueidentifier values.
            Connection.CreateFunction("getdate", (object[] a) => (object)DateTime.Now.ToString(SqlTypes.DateFormat, CultureInfo.InvariantCulture), false);
            Connection.CreateFunction("newid", (object[] a) => (object)Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
            // suser_sname gives the operating-system user running this process, unlike SQL Server,
            // which gives the login of the connection.
            Connection.CreateFunction("suser_sname", (object[] a) => (object)Environment.UserName, true);
            // user_name always gives "dbo" and suser_id and user_id always give 1, whatever the
            // connection, unlike SQL Server, where they depend on the login and the database user.
            Connection.CreateFunction("user_name", (object[] a) => (object)"dbo", true);
            Connection.CreateFunction("suser_id", (object[] a) => (object)1L, true);
            Connection.CreateFunction("user_id", (object[] a) => (object)1L, true);
            Connection.CreateFunction("spid", (object[] a) => (object)(long)CurrentSpid, false);
            foreach (RoutineDef fn in Catalog.ScalarFunctions)
            {
                RoutineDef def = fn;
                Connection.CreateFunction(def.Name, (object[] args) => Executor.ScalarFunction(this, def, args), false);
            }
        }
    }

    internal sealed class TxSession : IEnlistmentNotification
    {
        public TxSession(string key, PhysicalSession physical, string savepoint)
        {
            Key = key;
            Physical = physical;
            Savepoint = savepoint;
            Owner = Thread.CurrentThread;
        }

        public string Key { get; private set; }
        public PhysicalSession Physical { get; private set; }
        public string Savepoint { get; private set; }
        public Thread Owner { get; private set; }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        public void Commit(Enlistment enlistment)
        {
            Physical.Execute(Savepoint == null ? "COMMIT" : "RELEASE " + Savepoint);
            SessionManager.End(this);
            enlistment.Done();
        }

        public void Rollback(Enlistment enlistment)
        {
            try
            {
                Physical.Execute(Savepoint == null ? "ROLLBACK" : "ROLLBACK TO " + Savepoint + "; RELEASE " + Savepoint);
            }
            catch (SqliteException)
            {
            }
            SessionManager.End(this);
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            SessionManager.End(this);
            enlistment.Done();
        }
    }

    internal static class SessionManager
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, TxSession> byTransaction = new Dictionary<string, TxSession>();
        private static readonly List<TxSession> live = new List<TxSession>();
        private static readonly SortedSet<int> freeSpids = new SortedSet<int>();
        private static int nextSpid = 51;
        private static int savepointCounter;

        /// <summary>
        /// Server process ids are reused once their connection has closed, as SQL Server does.
        /// </summary>
        public static int AcquireSpid()
        {
            lock (sync)
            {
                if (freeSpids.Count > 0)
                {
                    int spid = freeSpids.Min;
                    freeSpids.Remove(spid);
                    return spid;
                }
                return nextSpid++;
            }
        }

        public static void ReleaseSpid(int spid)
        {
            lock (sync)
            {
                freeSpids.Add(spid);
            }
        }

        /// <summary>
        /// The SQLite connection for a SqlConnection being opened; the caller holds a reference
        /// on it until it closes.
        /// </summary>
        public static PhysicalSession Attach(string filePath)
        {
            Transaction transaction = Transaction.Current;
            string key = transaction == null ? null : transaction.TransactionInformation.LocalIdentifier + "|" + filePath;
            TxSession owner;
            lock (sync)
            {
                TxSession existing;
                if (key != null && byTransaction.TryGetValue(key, out existing))
                {
                    existing.Physical.AddRef();
                    return existing.Physical;
                }
                owner = live.FindLast(s => s.Owner == Thread.CurrentThread && s.Physical.FilePath == filePath);
                if (transaction == null && owner != null)
                {
                    owner.Physical.AddRef();
                    return owner.Physical;
                }
            }

            if (transaction == null)
            {
                PhysicalSession own = new PhysicalSession(filePath);
                own.AddRef();
                return own;
            }

            PhysicalSession physical;
            string savepoint = null;
            if (owner != null)
            {
                physical = owner.Physical;
                savepoint = "standin_sp" + Interlocked.Increment(ref savepointCounter).ToString(CultureInfo.InvariantCulture);
                physical.Execute("SAVEPOINT " + savepoint);
            }
            else
            {
                physical = new PhysicalSession(filePath);
                physical.Execute("BEGIN IMMEDIATE");
            }

            TxSession session = new TxSession(key, physical, savepoint);
            physical.AddRef();
            physical.AddRef();
            lock (sync)
            {
                byTransaction[key] = session;
                live.Add(session);
            }
            transaction.EnlistVolatile(session, EnlistmentOptions.None);
            return physical;
        }

        public static void End(TxSession session)
        {
            lock (sync)
            {
                byTransaction.Remove(session.Key);
                live.Remove(session);
            }
            session.Physical.Release();
        }
    }
}
