/*
 * Unit tests for core helpers that need no database: culture-independent value formatting and
 * parsing, SQL literal quoting, expression token classification, cache expiry and reload, lock
 * upgrade, and configuration lookup. Each test sets up and restores whatever it changes, such as
 * the current culture or a temporary folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    public class CoreTests
    {
        [Fact]
        public void NormalizedValuesIgnoreCultureAndRoundTrip()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // German culture uses a comma as its decimal separator, so "12.5" passing shows the
            // formatting ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                DateTime date = new DateTime(2026, 3, 4, 5, 6, 7, 89);
                Assert.Equal("2026-03-04 05:06:07.089", MGType.ToInternal(date));
                Assert.Equal(date, MGType.FromInternal<DateTime>("2026-03-04 05:06:07.089"));
                Assert.Equal("12.5", TextUtil.FormatNormalizedString(12.5m));
                Assert.Equal("", MGType.ToInternal(DBNull.Value));
                Assert.Equal("1", TextUtil.FormatNormalizedString(true));

                object value;
                Assert.True(TextUtil.ParseNormalizedString("12.5", typeof(decimal), out value));
                Assert.Equal(12.5m, value);
                // A by-ref type, as an out or ref parameter has, is parsed as its element type.
                Assert.True(TextUtil.ParseNormalizedString("7", typeof(int).MakeByRefType(), out value));
                Assert.Equal(7, value);
                // An empty string for a nullable int reports failure.
                Assert.True(TextUtil.ParseNormalizedString("", typeof(int?), out value) == false);
                Assert.False(TextUtil.ParseNormalizedString("abc", typeof(Guid), out value));
                // On a parse failure the given default, 0, is returned.
                Assert.Equal(0, TextUtil.ParseNormalizedString("x", 0));
                Assert.Throws<FormatException>(() => MGType.FromInternal<int>("x"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void SqlLiteralsQuoteAndRejectBadValues()
        {
            Guid g = new Guid("0a1b2c3d-0000-0000-0000-000000000001");
            Assert.Equal("N'O''Brien'", SqlLiteral.Format("O'Brien"));
            Assert.Equal("'0A1B2C3D-0000-0000-0000-000000000001'", SqlLiteral.Format(g));
            Assert.Equal("NULL", SqlLiteral.Format(DBNull.Value));
            // IDONull's text for an int column becomes NULL rather than a number.
            Assert.Equal("NULL", SqlLiteral.Format(IDONull.Value.ToString(), typeof(int)));
            Assert.Equal("42", SqlLiteral.Format("42", typeof(int)));
            Assert.Throws<MGException>(() => SqlLiteral.Format("forty", typeof(int)));
        }

        [Fact]
        public void SqlParserClassifiesTokens()
        {
            // With whitespace dropped, "= ''" is expected as one token at index 1 and "<> NULL" as
            // one at index 4, while "= 'it''s'" gives an operator at 9 and the string at 10.
            Match[] tokens = SqlParser.ParseExpression("Name = '' AND o.Code <> NULL AND {raw(1)} AND Note = 'it''s' AND Qty >= 1.5")
                .Cast<Match>().Where(m => !m.Groups["whitespace"].Success).ToArray();
            Assert.True(SqlParser.IsIdentifier(tokens[0]));
            Assert.True(SqlParser.IsEqualEmptyString(tokens[1]));
            Assert.True(SqlParser.IsNotEqualNULL(tokens[4]));
            Assert.True(SqlParser.IsEscaped(tokens[6]));
            Assert.True(SqlParser.IsString(tokens[10]));
            // GetString strips the outer quotes but leaves the doubled quote as written.
            Assert.Equal("it''s", SqlParser.GetString(tokens[10]));
            Assert.False(SqlParser.IsEqualEmptyString(tokens[13]));

            string alias, column;
            Assert.True(SqlParser.ParseColumnSpec("[co].[CoNum]", out alias, out column));
            Assert.Equal("co", alias);
            Assert.Equal("CoNum", column);
            Assert.False(SqlParser.ParseColumnSpec("CoNum", out alias, out column));
        }

        private class CountingCache : ManagedCache<string, string>
        {
            public int Loads;
            public CountingCache(TimeSpan timeout) : base("Test", timeout) { }
            /// <summary>
            /// Appending the load count makes each reload visible: the first load gives "a1", the
            /// next "a2".
            /// </summary>
            protected override string LoadItem(string key) { Loads++; return key + Loads; }
        }

        [Fact]
        public void CacheReloadsAfterExpiry()
        {
            CountingCache cache = new CountingCache(TimeSpan.FromMilliseconds(200));
            // Taken before the expiry and held across it, this entry keeps "a1" after the cache
            // has reloaded "a2".
            ICacheLock<string> held = cache["a"];
            using (ICacheLock<string> entry = cache["a"])
                Assert.Equal("a1", entry.Value);
            // 300 ms is past the 200 ms timeout, so the next lookup loads again.
            Thread.Sleep(300);
            using (ICacheLock<string> entry = cache["a"])
                Assert.Equal("a2", entry.Value);
            Assert.Equal("a1", held.Value);
            held.Dispose();

            cache.Dispose();
            Assert.True(cache.IsDisposed);
            Assert.Throws<ObjectDisposedException>(() => cache["a"]);
        }

        [Fact]
        public void UpgradeableReadLockTakesTheWriteLock()
        {
            MGReadWriteLock rw = new MGReadWriteLock();
            // Passes if taking the write lock inside the MGRead lock neither throws nor blocks.
            using (rw.Lock(MGLockType.MGRead))
            using (rw.Lock(MGLockType.Write))
            {
            }
        }

        [Fact]
        public void ConfigurationLookupByName()
        {
            using (TempFolder folder = new TempFolder())
            {
                // Before the file is written, no configuration is found.
                Assert.Null(DorsatixConfigs.FindAndLoad());
                File.WriteAllText(Path.Combine(folder.Path, DorsatixConfigs.FileName),
                    "<DorsatixConfigs LogFile='run.log'>" +
                    "<Configuration Name='Demo' Application='DemoApp'>" +
                    "<Connection Type='App' Server='localhost' Database='app.db' Timeout='15'/>" +
                    "</Configuration><Application Name='DemoApp' Company='Demo Co'/></DorsatixConfigs>");

                DorsatixConfigs configs = DorsatixConfigs.FindAndLoad();
                Assert.False(configs.ConfigExists("Missing"));
                // Configuration names match regardless of case.
                Assert.True(configs.ConfigExists("demo"));
                Configuration config = configs.GetConfig("Demo");
                Assert.Equal(15, config.GetAppConnection(ConnectionProfileType.App).DBTimeout);
                // A connection type with no Connection element gives null.
                Assert.Null(config.GetAppConnection(ConnectionProfileType.Admin));
                Assert.Equal("Demo Co", configs.GetAppProperties(config.Application).CompanyName);
            }
        }
    }
}
