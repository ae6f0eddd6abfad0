// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): SQLite errors
// raised as SqlException with SQL Server's numbers and message texts (515 a null in a NOT NULL
// column, 547 a foreign key or check constraint, 2627 a primary or unique key).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class Errors
    {
        public static SqlException Create(int number, string message, string procedure, Exception inner)
        {
            return new SqlException(new SqlError(number, 16, message, procedure), inner);
        }

        public static SqlException Translate(SqliteException ex, PhysicalSession session, string kind, string table, string procedure)
        {
            string text = SqliteText(ex);
            string db = session.DatabaseName;
            string statement = kind == "UPDATE" || kind == "DELETE" ? kind : "INSERT";
            Match m;
            switch (ex.SqliteExtendedErrorCode)
            {
                case 1299: // NOT NULL
                    m = Regex.Match(text, @"NOT NULL constraint failed: (?<t>[^.]+)\.(?<c>\S+)");
                    return Create(515, string.Format("Cannot insert the value NULL into column '{0}', table '{1}.dbo.{2}'; column does not allow nulls. {3} fails.",
                        m.Groups["c"].Value, db, m.Groups["t"].Value, statement), procedure, ex);

                case 1555: // PRIMARY KEY
                case 2067: // UNIQUE
                    m = Regex.Match(text, @"constraint failed: (?<cols>.+)$");
                    string keyTable = table;
                    List<string> columns = new List<string>();
                    foreach (string qualified in m.Groups["cols"].Value.Split(','))
                    {
                        string[] parts = qualified.Trim().Split('.');
                        keyTable = parts[0];
                        columns.Add(parts[parts.Length - 1]);
                    }
                    string keyType;
                    string keyName = Schema.KeyConstraint(session, keyTable, columns, out keyType);
                    return Create(2627, string.Format("Violation of {0} constraint '{1}'. Cannot insert duplicate key in object 'dbo.{2}'.",
                        keyType, keyName, keyTable), procedure, ex);

                case 787: // FOREIGN KEY
                    ForeignKey fk = statement == "DELETE" ? Schema.ReferencingForeignKey(session, table) : Schema.ForeignKeyOf(session, table);
                    if (statement == "DELETE")
                        return Create(547, string.Format("The DELETE statement conflicted with the REFERENCE constraint \"{0}\". The conflict occurred in database \"{1}\", table \"dbo.{2}\", column '{3}'.",
                            fk.Name, db, fk.Table, fk.Column), procedure, ex);
                    return Create(547, string.Format("The {0} statement conflicted with the FOREIGN KEY constraint \"{1}\". The conflict occurred in database \"{2}\", table \"dbo.{3}\", column '{4}'.",
                        statement, fk.Name, db, fk.ReferencedTable, fk.ReferencedColumn), procedure, ex);

                case 275: // CHECK
                    m = Regex.Match(text, @"CHECK constraint failed: (?<n>.+)$");
                    return Create(547, string.Format("The {0} statement conflicted with the CHECK constraint \"{1}\". The conflict occurred in database \"{2}\", table \"dbo.{3}\".",
                        statement, m.Groups["n"].Value.Trim(), db, table), procedure, ex);
            }

            if (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6)
                return Create(1222, "Lock request time out period exceeded.", procedure, ex);
            if (text.StartsWith("no such table"))
                return Create(208, "Invalid object name '" + text.Substring(text.IndexOf(':') + 1).Trim() + "'.", procedure, ex);
            if (text.StartsWith("no such column"))
                return Create(207, "Invalid column name '" + text.Substring(text.IndexOf(':') + 1).Trim() + "'.", procedure, ex);
            if (text.Contains("syntax error"))
                return Create(102, "Incorrect syntax: " + text, procedure, ex);
            // Any other SQLite error becomes number 50000 with SQLite's text. SQL Server uses
            // 50000 for RAISERROR messages given as a string, not for engine errors.
            return Create(50000, text, procedure, ex);
        }

        private static string SqliteText(SqliteException ex)
        {
            Match m = Regex.Match(ex.Message, @"^SQLite Error \d+: '(?<t>.*)'\.?$", RegexOptions.Singleline);
            return m.Success ? m.Groups["t"].Value : ex.Message;
        }
    }
}
