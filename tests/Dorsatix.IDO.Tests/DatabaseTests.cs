using System;
using System.Data;
using System.Data.SqlClient;
using Dorsatix.Core.DataAccess;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// The runtime's own SQL on a database made from its scripts, through the SQL Server stand-in.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly TempFolder folder = new TempFolder();
        private readonly string connectionString;

        public DatabaseTests()
        {
            string db = TestDatabase.Create(folder.Path,
                "CREATE TABLE Orders (OrderNum int NOT NULL, Line smallint NOT NULL, Qty decimal(18,4) DEFAULT 0, Note nvarchar(40) DEFAULT 'none', " +
                "RecordDate datetime NOT NULL DEFAULT (getdate()), RowPointer uniqueidentifier NOT NULL DEFAULT (newid()), CONSTRAINT PK_Orders PRIMARY KEY (OrderNum, Line))");
            // The Initial Catalog is the database file that TestDatabase.Create returned.
            connectionString = "Data Source=localhost;Initial Catalog=" + db;
        }

        public void Dispose()
        {
            folder.Dispose();
        }

        [Fact]
        public void SchemaCacheReadsColumnsKeysAndDefaults()
        {
            SchemaInfoCache cache = new SchemaInfoCache(connectionString);

            Assert.False(cache.TableExists("NoSuchTable"));
            ColumnSchemaInfo line = cache.GetColumnSchemaInfo("Orders", "line");
            // Line is the second column of PK_Orders, so its key sequence is 2.
            Assert.Equal(2, line.KeySequence);
            Assert.Equal("Short Integer", line.DorsatixTypeName);
            Assert.False(line.Nullable);
            ColumnSchemaInfo qty = cache.GetColumnSchemaInfo("Orders", "Qty");
            Assert.Equal(SqlDbType.Decimal, qty.SqlDataType);
            Assert.Equal("0", qty.Default);
            // The 4 expected here is the scale of decimal(18,4).
            Assert.Equal(4, qty.Precision);
            Assert.Equal("none", cache.GetColumnSchemaInfo("Orders", "Note").Default);
            Assert.Equal(40, cache.GetColumnSchemaInfo("Orders", "Note").Length);
            // A default written in parentheses comes back without them.
            Assert.Equal("getdate()", cache.GetColumnSchemaInfo("Orders", "RecordDate").Default);
            // The newid() default of RowPointer is expected to read as an empty string.
            Assert.Equal("", cache.GetColumnSchemaInfo("Orders", "RowPointer").Default);
            // A column outside the primary key has key sequence 0.
            Assert.Equal(0, cache.GetColumnSchemaInfo("Orders", "Qty").KeySequence);
        }

        [Fact]
        public void MetadataQueriesReadTypedColumns()
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // UserDefinedFields comes from the runtime's scripts, not from the Orders table
                // made above.
                SqlCommand cmd = IDOPropertiesQuery.CreateCommand("UserDefinedFields", 0);
                cmd.Connection = con;
                using (MGDataReader reader = new MGDataReader(cmd.ExecuteReader()))
                {
                    Assert.True(reader.Read());
                    // Keys come first, highest key sequence first.
                    Assert.Equal("RowId", reader.GetString(0));
                    // GetValue takes a fallback, 0, that is used for a database null.
                    Assert.Equal((short)2, reader.GetValue<short>(7, 0));
                    Assert.Equal((short)0, reader.GetInt16(3));
                    Assert.Equal(0, reader.GetInt32(11));
                    Assert.True(reader.Read());
                    Assert.Equal(128, reader.GetInt32(13));
                }

                cmd = IDOQuery.CreateCommand("nobody", null, "userdefinedfields");
                cmd.Connection = con;
                using (MGDataReader reader = new MGDataReader(cmd.ExecuteReader()))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("UserDefinedFields", reader.GetString(0));
                    // The recorded date is expected to be no later than the current UTC time.
                    Assert.True(reader.GetDateTime(5) <= DateTime.UtcNow);
                    Assert.Equal((byte)0, reader.GetValue<byte>(12, 0));
                    Assert.False(reader.Read());
                }
            }
        }
    }
}
