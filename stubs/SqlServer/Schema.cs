// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): SQL Server's
// catalogue views over SQLite's: INFORMATION_SCHEMA COLUMNS, KEY_COLUMN_USAGE and
// TABLE_CONSTRAINTS (as temporary tables with SQL Server type names and default texts), and the
// constraint names that error messages report.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class ForeignKey
    {
        public string Name;
        public string Table;
        public string Column;
        public string ReferencedTable;
        public string ReferencedColumn;
    }

    internal static class InformationSchema
    {
        private const string Text = "nvarchar(128) COLLATE NOCASE";

        public static void Refresh(PhysicalSession session)
        {
            session.Execute(
                "CREATE TEMP TABLE IF NOT EXISTS [IS_COLUMNS] (TABLE_CATALOG " + Text + ", TABLE_SCHEMA " + Text + ", TABLE_NAME " + Text +
                ", COLUMN_NAME " + Text + ", ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3), DATA_TYPE " + Text +
                ", CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int, DOMAIN_NAME " + Text + ");" +
                "CREATE TEMP TABLE IF NOT EXISTS [IS_KEY_COLUMN_USAGE] (CONSTRAINT_NAME " + Text + ", TABLE_NAME " + Text + ", COLUMN_NAME " + Text + ", ORDINAL_POSITION int);" +
                "CREATE TEMP TABLE IF NOT EXISTS [IS_TABLE_CONSTRAINTS] (CONSTRAINT_NAME " + Text + ", TABLE_NAME " + Text + ", CONSTRAINT_TYPE " + Text + ");" +
                "DELETE FROM temp.[IS_COLUMNS]; DELETE FROM temp.[IS_KEY_COLUMN_USAGE]; DELETE FROM temp.[IS_TABLE_CONSTRAINTS];");

            List<string[]> tables = new List<string[]>();
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT name, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        tables.Add(new[] { r.GetString(0), r.GetString(1) });
            }

            using (SqliteCommand insert = session.Connection.CreateCommand())
            {
                foreach (string[] table in tables)
                {
                    string pkName = null;
                    foreach (object[] col in Columns(session, table[0]))
                    {
                        string name = (string)col[1];
                        string decl = (string)col[2];
                        string baseName = SqlTypes.BaseName(decl);
                        object length = DBNull.Value, precision = DBNull.Value, scale = DBNull.Value;
                        Match size = Regex.Match(decl, @"\(\s*(?<a>\w+)\s*(?:,\s*(?<b>\d+))?\s*\)");
                        if (baseName.Contains("char") || baseName.Contains("binary") || baseName == "sysname")
                            length = size.Success ? (size.Groups["a"].Value.ToLowerInvariant() == "max" ? -1 : int.Parse(size.Groups["a"].Value)) : (baseName == "sysname" ? 128 : 1);
                        else if (baseName == "text" || baseName == "ntext" || baseName == "image")
                            length = int.MaxValue;
                        else if (baseName == "decimal" || baseName == "numeric")
                        {
                            precision = size.Success ? int.Parse(size.Groups["a"].Value) : 18;
                            scale = size.Success && size.Groups["b"].Success ? int.Parse(size.Groups["b"].Value) : 0;
                        }
                        else
                        {
                            int p = baseName == "tinyint" ? 3 : baseName == "smallint" ? 5 : baseName == "int" || baseName == "integer" ? 10 : baseName == "bigint" ? 19 : baseName == "float" ? 53 : baseName == "real" ? 24 : baseName == "money" ? 19 : 0;
                            if (p > 0)
                            {
                                precision = p;
                                scale = baseName == "money" ? 4 : baseName.Contains("int") ? (object)0 : DBNull.Value;
                            }
                        }

                        insert.Parameters.Clear();
                        // Only COLUMNS, KEY_COLUMN_USAGE and TABLE_CONSTRAINTS exist here. A query
                        // on another SQL Server view, such as INFORMATION_SCHEMA.TABLES, fails as
                        // a missing table. DOMAIN_NAME is always NULL.
                        insert.CommandText = "INSERT INTO temp.[IS_COLUMNS] VALUES (@cat, 'dbo', @t, @c, @pos, @def, @nul, @type, @len, @prec, @scale, NULL)";
                        insert.Parameters.AddWithValue("@cat", session.DatabaseName);
                        insert.Parameters.AddWithValue("@t", table[0]);
                        insert.Parameters.AddWithValue("@c", name);
                        insert.Parameters.AddWithValue("@pos", (long)col[0] + 1);
                        insert.Parameters.AddWithValue("@def", DefaultText(col[4]));
                        insert.Parameters.AddWithValue("@nul", (long)col[3] == 0 && (long)col[5] == 0 ? "YES" : "NO");
                        insert.Parameters.AddWithValue("@type", baseName.Length == 0 ? "sql_variant" : baseName);
                        insert.Parameters.AddWithValue("@len", length);
                        insert.Parameters.AddWithValue("@prec", precision);
                        insert.Parameters.AddWithValue("@scale", scale);
                        insert.ExecuteNonQuery();

                        // Only primary keys are listed in TABLE_CONSTRAINTS and KEY_COLUMN_USAGE.
                        // SQL Server also lists UNIQUE, FOREIGN KEY and CHECK constraints in
                        // TABLE_CONSTRAINTS, and UNIQUE and foreign key columns in
                        // KEY_COLUMN_USAGE.
                        if ((long)col[5] > 0 && table[1] == "table")
                        {
                            if (pkName == null)
                            {
                                string type;
                                pkName = Schema.PrimaryKeyName(session, table[0], out type);
                                insert.Parameters.Clear();
                                insert.CommandText = "INSERT INTO temp.[IS_TABLE_CONSTRAINTS] VALUES (@n, @t, 'PRIMARY KEY')";
                                insert.Parameters.AddWithValue("@n", pkName);
                                insert.Parameters.AddWithValue("@t", table[0]);
                                insert.ExecuteNonQuery();
                            }
                            insert.Parameters.Clear();
                            insert.CommandText = "INSERT INTO temp.[IS_KEY_COLUMN_USAGE] VALUES (@n, @t, @c, @pos)";
                            insert.Parameters.AddWithValue("@n", pkName);
                            insert.Parameters.AddWithValue("@t", table[0]);
                            insert.Parameters.AddWithValue("@c", name);
                            insert.Parameters.AddWithValue("@pos", col[5]);
                            insert.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// cid, name, type, notnull, dflt_value, pk of each column.
        /// </summary>
        private static List<object[]> Columns(PhysicalSession session, string table)
        {
            List<object[]> columns = new List<object[]>();
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT cid, name, type, [notnull], dflt_value, pk FROM pragma_table_info(@t)";
                cmd.Parameters.AddWithValue("@t", table);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        columns.Add(new object[] { r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? string.Empty : r.GetString(2), r.GetInt64(3), r.GetValue(4), r.GetInt64(5) });
            }
            return columns;
        }

        /// <summary>
        /// A column default as SQL Server shows it: ((0)) for a number, ('x') for a string,
        /// (getdate()) for an expression.
        /// </summary>
        private static object DefaultText(object dflt)
        {
            if (dflt == DBNull.Value || dflt == null)
                return DBNull.Value;
            string text = dflt.ToString().Trim();
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return "((" + text + "))";
            return "(" + text + ")";
        }
    }

    internal static class Schema
    {
        private static string TableSql(PhysicalSession session, string table)
        {
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@t", table ?? string.Empty);
                return (cmd.ExecuteScalar() as string) ?? string.Empty;
            }
        }

        private static List<string> NameList(string text)
        {
            return text.Split(',').Select(c => c.Trim().Trim('[', ']', '"').Split(' ')[0]).ToList();
        }

        public static string PrimaryKeyName(PhysicalSession session, string table, out string type)
        {
            type = "PRIMARY KEY";
            Match m = Regex.Match(TableSql(session, table), @"CONSTRAINT\s+\[?(?<n>\w+)\]?\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
            // When the table SQL names no primary key constraint, the name is PK_ plus the table.
            // SQL Server generates names of the form PK__table__ followed by hex digits, so
            // messages and catalogue rows differ for unnamed keys.
            return m.Success ? m.Groups["n"].Value : "PK_" + table;
        }

        /// <summary>
        /// The primary key, unique constraint or unique index over exactly these columns.
        /// </summary>
        public static string KeyConstraint(PhysicalSession session, string table, List<string> columns, out string type)
        {
            string sql = TableSql(session, table);
            foreach (Match m in Regex.Matches(sql, @"CONSTRAINT\s+\[?(?<n>\w+)\]?\s+(?<k>PRIMARY\s+KEY|UNIQUE)\s*\((?<c>[^)]*)\)", RegexOptions.IgnoreCase))
            {
                if (SameColumns(NameList(m.Groups["c"].Value), columns))
                {
                    type = m.Groups["k"].Value.ToUpperInvariant().StartsWith("PRIMARY") ? "PRIMARY KEY" : "UNIQUE KEY";
                    return m.Groups["n"].Value;
                }
            }
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT name, sql FROM main.sqlite_master WHERE type = 'index' AND tbl_name = @t COLLATE NOCASE AND sql IS NOT NULL";
                cmd.Parameters.AddWithValue("@t", table ?? string.Empty);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        Match m = Regex.Match(r.GetString(1), @"UNIQUE\s+INDEX.*?\((?<c>[^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (m.Success && SameColumns(NameList(m.Groups["c"].Value), columns))
                        {
                            type = "UNIQUE KEY";
                            return r.GetString(0);
                        }
                    }
                }
            }
            return PrimaryKeyName(session, table, out type);
        }

        private static bool SameColumns(List<string> a, List<string> b)
        {
            return a.Count == b.Count && a.All(c => b.Contains(c, StringComparer.OrdinalIgnoreCase));
        }

        private static List<ForeignKey> ForeignKeys(PhysicalSession session, string table)
        {
            List<ForeignKey> keys = new List<ForeignKey>();
            foreach (Match m in Regex.Matches(TableSql(session, table),
                @"(?:CONSTRAINT\s+\[?(?<n>\w+)\]?\s+)?FOREIGN\s+KEY\s*\((?<c>[^)]*)\)\s*REFERENCES\s+\[?(?<r>\w+)\]?\s*(?:\((?<rc>[^)]*)\))?", RegexOptions.IgnoreCase))
            {
                ForeignKey fk = new ForeignKey();
                fk.Table = table;
                fk.ReferencedTable = m.Groups["r"].Value;
                // An unnamed foreign key is called FK_child_parent here. SQL Server generates
                // FK__child__parent__ followed by hex digits.
                fk.Name = m.Groups["n"].Success ? m.Groups["n"].Value : "FK_" + table + "_" + fk.ReferencedTable;
                fk.Column = NameList(m.Groups["c"].Value)[0];
                fk.ReferencedColumn = m.Groups["rc"].Success ? NameList(m.Groups["rc"].Value)[0] : fk.Column;
                keys.Add(fk);
            }
            return keys;
        }

        public static ForeignKey ForeignKeyOf(PhysicalSession session, string table)
        {
            return ForeignKeys(session, table).FirstOrDefault() ?? new ForeignKey { Name = "FK_" + table, Table = table, ReferencedTable = table, Column = string.Empty, ReferencedColumn = string.Empty };
        }

        public static ForeignKey ReferencingForeignKey(PhysicalSession session, string table)
        {
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM main.sqlite_master WHERE type = 'table'";
                List<string> tables = new List<string>();
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        tables.Add(r.GetString(0));
                foreach (string child in tables)
                    foreach (ForeignKey fk in ForeignKeys(session, child))
                        if (string.Equals(fk.ReferencedTable, table, StringComparison.OrdinalIgnoreCase))
                            return fk;
            }
            return new ForeignKey { Name = "FK_" + table, Table = table, Column = string.Empty };
        }
    }
}
