using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// A database made from the product's scripts, as the README makes it, in a folder of its own.
    /// </summary>
    public static class TestDatabase
    {
        public static string RepositoryRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// Runs the scripts of the runtime, then of Talverix, then any further SQL given.
        /// </summary>
        public static string Create(string folder, params string[] extraSql)
        {
            string path = Path.Combine(folder, "app.db");
            using (SqliteConnection con = new SqliteConnection("Data Source=" + path))
            {
                con.Open();
                var scripts = Directory.GetFiles(Path.Combine(RepositoryRoot, "002_DorsatixIDO", "Database"), "*.sql").OrderBy(f => f)
                    .Concat(Directory.Exists(Path.Combine(RepositoryRoot, "001_Talverix", "Database"))
                        ? Directory.GetFiles(Path.Combine(RepositoryRoot, "001_Talverix", "Database"), "*.sql").OrderBy(f => f)
                        : Enumerable.Empty<string>())
                    .Select(File.ReadAllText)
                    .Concat(extraSql);
                foreach (string sql in scripts)
                {
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            SqliteConnection.ClearAllPools();
            return path;
        }
    }
}
