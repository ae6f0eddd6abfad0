// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): stored
// procedures and functions, kept as definitions in the database's StandInRoutines table (Name;
// Kind P, TF or FN; Parameters "@Name type [= default] [OUTPUT], ..."; Returns "Column type, ..."
// for a table function or the type of a scalar one; Body, SQLite statements using the parameters).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal sealed class ParamDef
    {
        public string Name;
        public string TypeName;
        public SqlDbType SqlDbType;
        public int Size;
        public bool Output;
        public string Default;
    }

    internal sealed class ColumnDef
    {
        public string Name;
        public string TypeName;
    }

    internal sealed class RoutineDef
    {
        public string Name;
        public string Kind;
        public List<ParamDef> Params = new List<ParamDef>();
        public List<ColumnDef> Returns = new List<ColumnDef>();
        public string Body;
    }

    internal sealed class Catalog
    {
        public const string TableName = "StandInRoutines";

        private static readonly Regex paramRegex = new Regex(
            @"^(?<name>@?[\w@#$]+)\s+(?<type>[A-Za-z_]+(?:\s*\([^)]*\))?)(?:\s*=\s*(?<default>.+?))?(?:\s+(?<out>OUTPUT|OUT))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly Dictionary<string, RoutineDef> routines = new Dictionary<string, RoutineDef>(StringComparer.OrdinalIgnoreCase);

        public static Catalog Load(PhysicalSession session)
        {
            Catalog catalog = new Catalog();
            using (SqliteCommand cmd = session.Connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + TableName + "'";
                if ((long)cmd.ExecuteScalar() == 0)
                    return catalog;
                cmd.CommandText = "SELECT Name, Kind, Parameters, Returns, Body FROM " + TableName;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        RoutineDef def = new RoutineDef();
                        def.Name = reader.GetString(0);
                        def.Kind = reader.GetString(1).Trim().ToUpperInvariant();
                        def.Body = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                        foreach (string p in SplitList(reader.IsDBNull(2) ? null : reader.GetString(2)))
                            def.Params.Add(ParseParam(def.Name, p));
                        foreach (string r in SplitList(reader.IsDBNull(3) ? null : reader.GetString(3)))
                        {
                            string[] parts = r.Split(new[] { ' ', '\t', '\r', '\n' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            def.Returns.Add(new ColumnDef { Name = parts[0].Trim('[', ']'), TypeName = parts.Length > 1 ? parts[1].Trim() : string.Empty });
                        }
                        catalog.routines[def.Name] = def;
                    }
                }
            }
            return catalog;
        }

        /// <summary>
        /// Looks a routine up by a name written bare, bracketed or with the dbo schema.
        /// </summary>
        public RoutineDef Find(string name)
        {
            // Only the part after the last dot is kept, so a name with any schema, not only dbo,
            // finds the same routine: sales.GetRate and dbo.GetRate both find GetRate. SQL Server,
            // by contrast, keeps routines in different schemas apart.
            string bare = BareName(name);
            RoutineDef def;
            return routines.TryGetValue(bare, out def) ? def : null;
        }

        public IEnumerable<RoutineDef> ScalarFunctions
        {
            get
            {
                foreach (RoutineDef def in routines.Values)
                    if (def.Kind == "FN")
                        yield return def;
            }
        }

        public static string BareName(string name)
        {
            string[] parts = (name ?? string.Empty).Trim().Split('.');
            return parts[parts.Length - 1].Trim().Trim('[', ']');
        }

        private static ParamDef ParseParam(string routine, string text)
        {
            Match m = paramRegex.Match(text.Trim());
            if (!m.Success)
                throw new InvalidOperationException(string.Format("Invalid parameter definition '{0}' of {1}.", text, routine));
            ParamDef p = new ParamDef();
            p.Name = "@" + m.Groups["name"].Value.TrimStart('@');
            p.TypeName = m.Groups["type"].Value;
            p.SqlDbType = SqlTypes.SqlDbTypeFromName(p.TypeName);
            p.Output = m.Groups["out"].Success;
            p.Default = m.Groups["default"].Success ? m.Groups["default"].Value.Trim() : null;
            Match size = Regex.Match(p.TypeName, @"\(\s*(\w+)");
            if (size.Success)
                p.Size = string.Equals(size.Groups[1].Value, "max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(size.Groups[1].Value);
            return p;
        }

        /// <summary>
        /// Splits a comma list, leaving commas inside parentheses alone.
        /// </summary>
        private static IEnumerable<string> SplitList(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            yield return text.Substring(start).Trim();
        }
    }
}
