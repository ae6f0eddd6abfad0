/*
 * Reads IDO metadata from the shared runtime and checks the definition of Orders, of
 * SpecialOrders, which extends it, and of unusual rows inserted during the test. The last test
 * uses ComLoadSet on its own. It builds the column arrays and a flag array by hand and reads
 * values by row and column.
 */
using System.Linq;
using Dorsatix.IDO.Legacy;
using Dorsatix.IDO.Metadata;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    [Collection("Runtime")]
    public class MetadataTests
    {
        private readonly RuntimeFixture runtime;

        public MetadataTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        [Fact]
        public void IDODefinitionLoadsTablesPropertiesAndMethods()
        {
            Assert.Equal(IDORuntimeStatus.Ready, runtime.Status);
            using (runtime.Enter())
            {
                // The lowercase name "orders" still finds the definition, which reports its name
                // as "Orders". The method lookup "calctotal" below relies on the same matching.
                IIDOMetadata orders = IDORuntime.GetMetadataCache().IDODefinitions.GetIDODefinition("orders", "tester");
                Assert.Equal("Orders", orders.Name);
                Assert.Equal("o", orders.Tables.PrimaryBaseTable.Alias);
                Assert.Equal(TableType.Base, orders.Tables["n"].TableType);
                Assert.Equal(new[] { "OrderNum" }, orders.Tables.KeyColumnNames);
                Assert.Equal("OrderNum", orders.PrimaryKeyProperties.Single().Name);
                Assert.Equal("RowPointer", orders.GetPrimaryRowIDProperty().ColumnName);
                // The table aliased n has two lock properties.
                Assert.Equal(2, orders.GetLockProperties("n").Length);
                Assert.Equal("InWorkflow", orders.GetSuspendFlagProperty().Name);

                // Attributes come from the property, else its class, else the class's parent.
                Property customer = orders.Properties["Customer"];
                Assert.Equal(DataType.String, customer.EffectiveAttributes.DataType);
                Assert.Equal(30, customer.EffectiveAttributes.DataLength);
                Assert.Equal("sCustomer", customer.EffectiveAttributes.LabelStringID);
                Assert.True((customer.EffectiveAttributes.AttributeFlags & PropertyAttributeFlags.Nullable) != 0);
                // Qty maps to decimal, Total is derived, and RecordDate is read-only. _ItemId and
                // UDFShortText1 are both present among the properties.
                Assert.Equal(typeof(decimal), orders.Properties["Qty"].ClrType);
                Assert.Equal(PropertyImpl.Derived, orders.Properties["Total"].Implementation);
                Assert.True(orders.Properties["RecordDate"].IsReadOnly);
                Assert.NotNull(orders.Properties["_ItemId"]);
                Assert.NotNull(orders.Properties["UDFShortText1"]);

                Method calc = orders.Methods["calctotal"];
                // CalcTotal runs OrdersCalcTotalSp in a transaction, and its third parameter is an
                // output. LoadOpen is a custom load whose result set maps to OrderNum and
                // Customer.
                Assert.Equal("OrdersCalcTotalSp", calc.StoredProcedure);
                Assert.True(calc.UseTransaction);
                Assert.True(calc.Parameters[2].Output);
                Assert.True(orders.Methods["LoadOpen"].IsCustomLoad);
                Assert.Equal(new[] { "OrderNum", "Customer" }, orders.Methods["LoadOpen"].ResultSetProperties);

                // An IDO that extends another sees both.
                IIDOMetadata special = IDORuntime.GetMetadataCache().IDODefinitions.GetIDODefinition("SpecialOrders", "tester");
                Assert.Equal("Orders", special.Tables.PrimaryBaseTable.Name);
                Assert.NotNull(special.Properties["Priority"]);
                Assert.NotNull(special.Properties["Customer"]);
                Assert.NotNull(special.Methods["Approve"]);
                Assert.NotNull(special.Methods["CalcTotal"]);
                // An unknown IDO gives null rather than an exception.
                Assert.Null(IDORuntime.GetMetadataCache().IDODefinitions.GetIDODefinition("Nothing", "tester"));
            }
        }

        [Fact]
        public void UnusualMetadataRowsStillLoad()
        {
            // A secondary table stored as code 2, a result set of a method that is gone, and a
            // table whose name holds a dot.
            runtime.Sql(
                "CREATE TABLE \"Odd.Items\" (Name nvarchar(10));" +
                "INSERT INTO ido_Collections (CollectionName, ServerName) VALUES ('Regions', 'Sales');" +
                "INSERT INTO ido_Tables (CollectionName, TableName, TableAlias, TableType, JoinType, JoinText) VALUES " +
                "('Regions', 'Orders', 'o', 3, -1, NULL), ('Regions', 'OrderNotes', 'n', 2, 1, ' n.OrderNum = o.OrderNum ');" +
                "INSERT INTO ido_MethodResultSets (CollectionName, MethodName, PropertyName, Sequence) VALUES ('Regions', 'Gone', 'Name', 1)");
            IDORuntime.DiscardMetadataCache();
            try
            {
                using (runtime.Enter())
                {
                    IDODefinitionCollection definitions = IDORuntime.GetMetadataCache().IDODefinitions;
                    IIDOMetadata regions = definitions.GetIDODefinition("Regions", "tester");
                    // Code 2 loads as Secondary, and the padding is trimmed from the join clause.
                    Assert.Equal(TableType.Secondary, regions.Tables["n"].TableType);
                    Assert.Equal("n.OrderNum = o.OrderNum", regions.Tables["n"].JoinClause);
                    // The primary base table compares equal to itself.
                    Assert.Equal(0, ((System.IComparable)regions.Tables.PrimaryBaseTable).CompareTo(regions.Tables.PrimaryBaseTable));
                    // A TABLE! prefix gives a definition for a table whose name holds a dot.
                    Assert.NotNull(definitions.GetIDODefinition("TABLE!Odd.Items", "tester"));
                }
            }
            finally
            {
                // Drops the extra table, deletes the Regions rows, and discards the cache so later
                // tests do not see Regions.
                runtime.Sql("DROP TABLE \"Odd.Items\"; DELETE FROM ido_Collections WHERE CollectionName = 'Regions';" +
                    "DELETE FROM ido_Tables WHERE CollectionName = 'Regions'; DELETE FROM ido_MethodResultSets WHERE CollectionName = 'Regions'");
                IDORuntime.DiscardMetadataCache();
            }
        }

        [Fact]
        public void ComLoadSetReadsColumnsAndNullFlags()
        {
            // Each inner array is one column, so columns[c][r] is the value at row r of column c.
            object[] columns = { new object[] { 1, 2 }, new object[] { "a", "b" } };
            byte[,,] flags = new byte[6, 1, 2];
            flags[3, 0, 1] = 0x40; // column 1 of row 1 is null
            ComLoadSet set = new ComLoadSet(new[] { "Num", "Name" }, columns, flags);

            Assert.Equal(2, set.ColumnCount);
            Assert.Equal(2, set.RowCount);
            Assert.Equal(1, set.IndexOf("Name"));
            Assert.Equal(-1, set.IndexOf("Other"));
            // GetInt32(1, 0) reads row 1 of column 0, which is 2. GetString(0, 1) reads row 0 of
            // column 1, which is "a".
            Assert.Equal(2, set.GetInt32(1, 0));
            Assert.Equal("a", set.GetString(0, 1));
            Assert.True(set.IsNull(1, 1));
            // A null cell reads as null through GetString.
            Assert.Null(set.GetString(1, 1));
            // Column index 2 is past the two columns, so GetValue throws
            // ArgumentOutOfRangeException.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => set.GetValue(0, 2));
        }
    }
}
