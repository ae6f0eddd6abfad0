// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): runs T-SQL
// batches and stored procedures on SQLite. T-SQL forms that SQLite lacks are rewritten by general
// rules: schema prefixes, TOP, table hints, N'..', INSERT without INTO, UPDATE/DELETE of an alias,
// IF conditions, @@ROWCOUNT, @@SPID, ISNULL, LEN, CONVERT, + on strings, SET statements,
// INFORMATION_SCHEMA views and table-valued functions.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class BatchResult
    {
        public List<ResultSet> Results = new List<ResultSet>();
        public int RowsAffected;
        public bool AnyChanges;

        public ResultSet Last { get { return Results.Count == 0 ? null : Results[Results.Count - 1]; } }
    }

    internal sealed class Executor
    {
        private static readonly HashSet<string> tableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "UPDLOCK", "ROWLOCK",
            "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "NOWAIT" };

        private readonly PhysicalSession session;
        private readonly SqlConnection connection;
        private readonly string procedure;
        private readonly List<string> tempTables = new List<string>();
        private int rowCount;
        private int spid;

        public Executor(PhysicalSession session, SqlConnection connection, string procedure)
        {
            this.session = session;
            this.connection = connection;
            this.procedure = procedure;
            spid = session.CurrentSpid;
        }

        public BatchResult ExecuteBatch(string text, IDictionary<string, object> parameters)
        {
            BatchResult result = new BatchResult();
            try
            {
                foreach (Statement statement in Tokens.Split(Tokens.Tokenize(text)))
                {
                    if (statement.Condition != null && !Condition(statement.Condition, parameters))
                        continue;
                    string kind, table;
                    string sql = Rewrite(statement.Tokens, parameters, out kind, out table);
                    if (sql == null)
                        continue;
                    Run(sql, parameters, kind, table, result);
                }
            }
            finally
            {
                DropTempTables();
            }
            return result;
        }

        /// <summary>
        /// Runs a stored procedure: binds its parameters, converted to their declared types (an
        /// unset value takes the declared default), runs the body and writes OUTPUT parameters and the return value from the
        /// same-named columns of the first row of the body's last result set (0 when there is no
        /// RETURN_VALUE).
        /// </summary>
        public BatchResult ExecuteProcedure(RoutineDef def, SqlParameterCollection parameters)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (ParamDef p in def.Params)
            {
                int i = parameters.IndexOf(p.Name);
                SqlParameter sp = i >= 0 ? parameters[i] : null;
                if (sp != null && sp.Value != null && sp.Direction != ParameterDirection.Output)
                    values[p.Name] = SqlTypes.Convert(sp.Value, p.SqlDbType);
                else
                    values[p.Name] = p.Default == null ? DBNull.Value : Evaluate(p.Default, null);
            }

            BatchResult result = ExecuteBatch(def.Body, values);
            ResultSet last = result.Last;
            foreach (SqlParameter sp in parameters)
            {
                if (sp.Direction == ParameterDirection.ReturnValue)
                {
                    object code = Column(last, "RETURN_VALUE");
                    sp.Value = code == DBNull.Value ? 0 : SqlTypes.Convert(code, SqlDbType.Int);
                }
                else if (sp.Direction == ParameterDirection.Output || sp.Direction == ParameterDirection.InputOutput)
                {
                    // A parameter the result does not name keeps its input value.
                    string name = sp.ParameterName.TrimStart('@');
                    if (sp.Direction == ParameterDirection.Output || HasColumn(last, name))
                        sp.Value = SqlTypes.Convert(Column(last, name), sp.SqlDbType);
                }
            }
            return result;
        }

        public static object ScalarFunction(PhysicalSession session, RoutineDef def, object[] args)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < def.Params.Count; i++)
                values[def.Params[i].Name] = i < args.Length && args[i] != null ? args[i] : DBNull.Value;
            ResultSet last = new Executor(session, null, def.Name).ExecuteBatch(def.Body, values).Last;
            object value = last == null || last.Rows.Count == 0 ? DBNull.Value : last.Rows[0][0];
            return SqlTypes.ToSqlite(value);
        }

        private static bool HasColumn(ResultSet set, string name)
        {
            return set != null && set.Rows.Count > 0 && Array.Exists(set.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        private static object Column(ResultSet set, string name)
        {
            if (set == null || set.Rows.Count == 0)
                return DBNull.Value;
            int i = Array.FindIndex(set.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? DBNull.Value : set.Rows[0][i];
        }

        private void Run(string sql, IDictionary<string, object> parameters, string kind, string table, BatchResult result)
        {
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                Bind(cmd, parameters);
                try
                {
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            ResultSet set = new ResultSet();
                            set.Names = new string[reader.FieldCount];
                            set.Types = new string[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                                set.Names[i] = reader.GetName(i);
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                {
                                    string type = reader.GetDataTypeName(i);
                                    if (set.Types[i] == null || set.Types[i] == "INTEGER")
                                        set.Types[i] = type;
                                    row[i] = SqlTypes.FromSqlite(reader.GetValue(i), type);
                                }
                                set.Rows.Add(row);
                            }
                            rowCount = set.Rows.Count;
                            // SQL Server delivers PRINT text as info messages. Here, a result set
                            // whose only column is named InfoMessage plays that role: each row is
                            // raised as one message, and the set is not returned as a result.
                            if (set.Names.Length == 1 && string.Equals(set.Names[0], "InfoMessage", StringComparison.OrdinalIgnoreCase))
                            {
                                if (connection != null)
                                    foreach (object[] row in set.Rows)
                                        connection.RaiseInfoMessage(new SqlError(0, 10, Convert.ToString(row[0], CultureInfo.InvariantCulture), procedure));
                            }
                            else
                            {
                                result.Results.Add(set);
                            }
                        }
                        else
                        {
                            rowCount = Math.Max(reader.RecordsAffected, 0);
                            result.RowsAffected += rowCount;
                            result.AnyChanges = true;
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    throw Errors.Translate(ex, session, kind, table, procedure);
                }
            }
        }

        private static void Bind(SqliteCommand cmd, IDictionary<string, object> parameters)
        {
            if (parameters == null)
                return;
            foreach (KeyValuePair<string, object> p in parameters)
                cmd.Parameters.AddWithValue("@" + p.Key.TrimStart('@'), SqlTypes.ToSqlite(p.Value));
        }

        private object Evaluate(string expression, IDictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                string kind, table;
                cmd.CommandText = Rewrite(Tokens.Tokenize("SELECT " + expression), parameters, out kind, out table);
                Bind(cmd, parameters);
                try
                {
                    return cmd.ExecuteScalar() ?? DBNull.Value;
                }
                catch (SqliteException ex)
                {
                    throw Errors.Translate(ex, session, kind, table, procedure);
                }
            }
        }

        private bool Condition(List<Token> condition, IDictionary<string, object> parameters)
        {
            object value = Evaluate("CASE WHEN (" + Tokens.Join(condition) + ") THEN 1 ELSE 0 END", parameters);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// SQLite text of one statement, or null for a statement that has no effect here (SET).
        /// </summary>
        private string Rewrite(List<Token> input, IDictionary<string, object> parameters, out string kind, out string table)
        {
            List<Token> t = new List<Token>(input);
            kind = null;
            table = null;
            int first = Tokens.Next(t, -1);
            if (first < 0)
                return null;
            // A SET statement is dropped here, including SET @variable = ..., so the variable
            // keeps its value. SQL Server runs these statements, and SET NOCOUNT or SET @x changes
            // what follows.
            if (t[first].Upper == "SET")
                return null;

            for (int i = 0; i < t.Count; i++)
            {
                Token tok = t[i];
                int next = Tokens.Next(t, i);
                if (tok.Kind == TokenKind.Variable)
                {
                    if (tok.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                        t[i] = new Token(TokenKind.Number, rowCount.ToString(CultureInfo.InvariantCulture));
                    else if (tok.Text.Equals("@@SPID", StringComparison.OrdinalIgnoreCase))
                        t[i] = new Token(TokenKind.Number, spid.ToString(CultureInfo.InvariantCulture));
                }
                else if (tok.Kind == TokenKind.Name && next > 0 && t[next].Is("."))
                {
                    int after = Tokens.Next(t, next);
                    if (after < 0 || t[after].Kind != TokenKind.Name)
                        continue;
                    string schema = tok.Upper;
                    if (schema == "DBO")
                    {
                        t.RemoveRange(i, after - i);
                        i--;
                    }
                    else if (schema == "IDO")
                    {
                        t[i] = new Token(TokenKind.Name, "[ido_" + t[after].Bare + "]");
                        t.RemoveRange(i + 1, after - i);
                    }
                    else if (schema == "INFORMATION_SCHEMA")
                    {
                        t[i] = new Token(TokenKind.Name, "temp.[IS_" + t[after].Bare.ToUpperInvariant() + "]");
                        t.RemoveRange(i + 1, after - i);
                        // SQL Server's INFORMATION_SCHEMA views are always current. Here the
                        // temporary tables are refilled each time a statement naming the schema is
                        // rewritten, and they hold a snapshot taken then.
                        InformationSchema.Refresh(session);
                    }
                }
                else if (tok.Kind == TokenKind.Name && next > 0 && t[next].Is("("))
                {
                    string word = tok.Upper;
                    if (word == "WITH")
                    {
                        int close = Tokens.Close(t, next);
                        // Recognised table hints such as NOLOCK, UPDLOCK or HOLDLOCK are removed
                        // and have no effect. SQL Server uses them to change locking.
                        bool hints = t.GetRange(next + 1, close - next - 1).Where(x => x.IsMeaningful && !x.Is(","))
                            .All(x => x.Kind == TokenKind.Name && tableHints.Contains(x.Bare));
                        if (hints)
                        {
                            t.RemoveRange(i, close - i + 1);
                            i--;
                        }
                    }
                    else if (word == "ISNULL")
                        t[i] = new Token(TokenKind.Name, "IFNULL");
                    else if (word == "LEN")
                        t[i] = new Token(TokenKind.Name, "LENGTH");
                    else if (word == "CONVERT")
                        ConvertToCast(t, i, next);
                    else
                        TableFunction(t, i, next, parameters);
                }
                else if (tok.Is("+"))
                {
                    int prev = Tokens.Previous(t, i);
                    // '+' becomes '||' only next to a string literal. Between two string columns
                    // or variables it stays addition in SQLite, so 'a'-valued operands give a
                    // number, where SQL Server would concatenate them.
                    if (prev >= 0 && t[prev].Kind == TokenKind.String || next > 0 && t[next].Kind == TokenKind.String)
                        t[i] = new Token(TokenKind.Op, "||");
                }
            }

            first = Tokens.Next(t, -1);
            kind = t[first].Upper;
            switch (kind)
            {
                case "SELECT": Top(t, first); break;
                case "INSERT": table = Insert(t, first); break;
                case "UPDATE": table = Update(t, first); break;
                case "DELETE": table = Delete(t, first); break;
            }
            return Tokens.Join(t);
        }

        private static void ConvertToCast(List<Token> t, int name, int open)
        {
            int close = Tokens.Close(t, open);
            int comma = -1, depth = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && t[i].Is(",")) { comma = i; break; }
            }
            if (comma < 0)
                return;
            int end = close, depth2 = 0;
            for (int i = comma + 1; i < close; i++)
            {
                if (t[i].Is("(")) depth2++;
                else if (t[i].Is(")")) depth2--;
                else if (depth2 == 0 && t[i].Is(",")) { end = i; break; }
            }
            // A third CONVERT argument (the style) is dropped with the rest of the call, so styles
            // that SQL Server uses to format dates and numbers have no effect here.
            List<Token> type = t.GetRange(open + 1, comma - open - 1);
            List<Token> expr = t.GetRange(comma + 1, end - comma - 1);
            List<Token> cast = new List<Token> { new Token(TokenKind.Name, "CAST"), new Token(TokenKind.Op, "(") };
            cast.AddRange(expr);
            cast.Add(new Token(TokenKind.Space, " "));
            cast.Add(new Token(TokenKind.Name, "AS"));
            cast.Add(new Token(TokenKind.Space, " "));
            cast.AddRange(type);
            cast.Add(new Token(TokenKind.Op, ")"));
            t.RemoveRange(name, close - name + 1);
            t.InsertRange(name, cast);
        }

        /// <summary>
        /// A table-valued function in a FROM clause runs now and its rows stand in a temporary
        /// table typed by the function's declared columns.
        /// </summary>
        private void TableFunction(List<Token> t, int name, int open, IDictionary<string, object> parameters)
        {
            int prev = Tokens.Previous(t, name);
            if (prev < 0 || !(t[prev].Is("FROM") || t[prev].Is("JOIN") || t[prev].Is(",")))
                return;
            RoutineDef def = session.Catalog.Find(t[name].Bare);
            if (def == null || def.Kind != "TF")
                return;

            int close = Tokens.Close(t, open);
            List<Token> args = t.GetRange(open + 1, close - open - 1);
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (args.Any(x => x.IsMeaningful))
            {
                List<string> argTexts = new List<string>();
                int depth = 0, start = 0;
                for (int i = 0; i <= args.Count; i++)
                {
                    if (i == args.Count || depth == 0 && args[i].Is(","))
                    {
                        argTexts.Add(Tokens.Join(args.GetRange(start, i - start)));
                        start = i + 1;
                    }
                    else if (args[i].Is("(")) depth++;
                    else if (args[i].Is(")")) depth--;
                }
                for (int i = 0; i < def.Params.Count; i++)
                    values[def.Params[i].Name] = i < argTexts.Count ? Evaluate(argTexts[i], parameters) : DBNull.Value;
            }
            else
            {
                foreach (ParamDef p in def.Params)
                    values[p.Name] = DBNull.Value;
            }

            ResultSet rows = new Executor(session, connection, def.Name).ExecuteBatch(def.Body, values).Last;
            string temp = session.NewTempName("standin_tvf");
            session.Execute("CREATE TEMP TABLE [" + temp + "] (" + string.Join(", ", def.Returns.Select(c => "[" + c.Name + "] " + c.TypeName)) + ")");
            tempTables.Add(temp);
            if (rows != null && rows.Rows.Count > 0)
            {
                using (SqliteCommand insert = session.Connection.CreateCommand())
                {
                    insert.CommandText = "INSERT INTO temp.[" + temp + "] VALUES (" + string.Join(", ", def.Returns.Select((c, i) => "@p" + i)) + ")";
                    foreach (object[] row in rows.Rows)
                    {
                        insert.Parameters.Clear();
                        for (int i = 0; i < def.Returns.Count; i++)
                            insert.Parameters.AddWithValue("@p" + i, SqlTypes.ToSqlite(i < row.Length ? row[i] : DBNull.Value));
                        insert.ExecuteNonQuery();
                    }
                }
            }
            t.RemoveRange(name, close - name + 1);
            t.Insert(name, new Token(TokenKind.Name, "temp.[" + temp + "]"));
        }

        private void DropTempTables()
        {
            foreach (string temp in tempTables)
            {
                try { session.Execute("DROP TABLE IF EXISTS temp.[" + temp + "]"); }
                catch (SqliteException) { }
            }
            tempTables.Clear();
        }

        /// <summary>
        /// SELECT [DISTINCT] TOP n ... becomes SELECT [DISTINCT] ... LIMIT n.
        /// </summary>
        private static void Top(List<Token> t, int select)
        {
            int i = Tokens.Next(t, select);
            if (i > 0 && (t[i].Is("DISTINCT") || t[i].Is("ALL")))
                i = Tokens.Next(t, i);
            if (i < 0 || !t[i].Is("TOP"))
                return;
            int count = Tokens.Next(t, i);
            int end = t[count].Is("(") ? Tokens.Close(t, count) : count;
            string limit = Tokens.Join(t.GetRange(count, end - count + 1));
            t.RemoveRange(i, end - i + 1);
            t.Add(new Token(TokenKind.Space, " "));
            t.Add(new Token(TokenKind.Name, "LIMIT " + limit));
        }

        private static string Insert(List<Token> t, int insert)
        {
            int i = Tokens.Next(t, insert);
            if (i > 0 && !t[i].Is("INTO") && !t[i].Is("OR"))
            {
                t.Insert(i, new Token(TokenKind.Space, " "));
                t.Insert(i, new Token(TokenKind.Name, "INTO"));
                i = Tokens.Next(t, insert);
            }
            int name = Tokens.Next(t, i);
            return name > 0 ? t[name].Bare : null;
        }

        /// <summary>
        /// UPDATE alias SET ... FROM table AS alias WHERE ... becomes UPDATE table AS alias SET ...
        /// WHERE ...
        /// </summary>
        private static string Update(List<Token> t, int update)
        {
            int target = Tokens.Next(t, update);
            if (target < 0)
                return null;
            int set = Tokens.Next(t, target);
            int from = -1, depth = 0;
            for (int i = set + 1; set > 0 && i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && t[i].Is("FROM")) { from = i; break; }
            }
            if (from < 0)
                return t[target].Bare;

            int tableIx = Tokens.Next(t, from);
            int aliasIx = Tokens.Next(t, tableIx);
            if (aliasIx > 0 && t[aliasIx].Is("AS"))
                aliasIx = Tokens.Next(t, aliasIx);
            int rest = aliasIx;
            string alias = t[tableIx].Bare;
            if (aliasIx > 0 && t[aliasIx].Kind == TokenKind.Name && !t[aliasIx].Is("WHERE"))
            {
                alias = t[aliasIx].Bare;
                rest = Tokens.Next(t, aliasIx);
            }
            if (rest > 0 && !t[rest].Is("WHERE") || !string.Equals(alias, t[target].Bare, StringComparison.OrdinalIgnoreCase))
                return t[target].Bare;

            string tableName = t[tableIx].Text;
            List<Token> rewritten = new List<Token>();
            rewritten.AddRange(t.GetRange(0, target));
            rewritten.Add(new Token(TokenKind.Name, tableName + " AS [" + alias + "]"));
            rewritten.AddRange(t.GetRange(target + 1, from - target - 1));
            if (rest > 0)
                rewritten.AddRange(t.GetRange(rest, t.Count - rest));
            t.Clear();
            t.AddRange(rewritten);
            return Catalog.BareName(tableName);
        }

        /// <summary>
        /// DELETE alias FROM table AS alias ... becomes DELETE FROM table AS alias ...
        /// </summary>
        private static string Delete(List<Token> t, int delete)
        {
            int i = Tokens.Next(t, delete);
            if (i > 0 && !t[i].Is("FROM"))
            {
                int from = Tokens.Next(t, i);
                if (from > 0 && t[from].Is("FROM"))
                {
                    t.RemoveRange(i, from - i);
                    i = Tokens.Next(t, delete);
                }
            }
            int name = Tokens.Next(t, i);
            return name > 0 ? t[name].Bare : null;
        }
    }
}
