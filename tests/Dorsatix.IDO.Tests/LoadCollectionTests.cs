/*
 * Covers LoadCollection on the Orders IDO. It checks property lists, filters and ordering by
 * property names, the per-user IDOFilter, paging with bookmarks, read modes, distinct loads,
 * custom loads, post-query methods, pre-load and framework handlers, and error messages. Load
 * enters the runtime as a user (default "tester"), creates the IDO, runs an optional callback
 * before loading, and disposes both afterward. Column reads one property from every returned item
 * as strings. Tests that add IDOFilter or EventHandlers rows delete them and discard the metadata
 * cache in finally blocks.
 */
using System;
using System.Linq;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    [Collection("Runtime")]
    public class LoadCollectionTests
    {
        private readonly RuntimeFixture runtime;

        public LoadCollectionTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// prepare runs after the IDO is created and before LoadCollection, so handlers it attaches
        /// take part in the load.
        /// </summary>
        private LoadCollectionResponseData Load(LoadCollectionRequestData request, string user = "tester", Action<IVirtualIDO> prepare = null)
        {
            using (runtime.Enter(user))
            using (IVirtualIDO ido = runtime.CreateIDO(request.IDOName))
            {
                if (prepare != null)
                    prepare(ido);
                return ido.LoadCollection(request);
            }
        }

        /// <summary>
        /// Reads through the response's item-and-property-name indexer, keeping the order of the
        /// returned items.
        /// </summary>
        private static string[] Column(LoadCollectionResponseData response, string property)
        {
            return Enumerable.Range(0, response.Items.Count).Select(i => response[i, property].Value).ToArray();
        }

        [Fact]
        public void LoadReturnsRowsWithDerivedBaseTableAndItemIDs()
        {
            // Total is a derived property and Note comes from the table aliased n. The ItemID
            // holds one row pointer per base table alias, o for Orders and n for OrderNotes.
            LoadCollectionResponseData response = Load(new LoadCollectionRequestData("Orders", "OrderNum, Customer, Total, Note, _ItemId", "OrderNum = 2", "", 0));
            Assert.Equal(new[] { "2", "Baker", "40", "Note 2" }, response.Items[0].PropertyValues.Take(4).Select(v => v.Value));
            UpdateItemID id = UpdateItemID.Parse(response.Items[0].ItemID);
            Assert.Equal(new Guid("A0000000-0000-0000-0000-000000000002"), id.GetRowID("o"));
            Assert.Equal(new Guid("B0000000-0000-0000-0000-000000000002"), id.GetRowID("n"));
            // The _ItemId property returns the same text as the item's ItemID.
            Assert.Equal(response.Items[0].ItemID, response[0, "_ItemId"].Value);
        }

        [Fact]
        public void FilterAndOrderUsePropertyNamesAndTheUsersIDOFilter()
        {
            // 'ames' matches Ames, and the ORDER BY inside the filter sorts by Qty descending,
            // giving 5 then 1. The second load sorts its matches by OrderNum, giving 4 then 5.
            Assert.Equal(new[] { "5", "1" }, Column(Load(new LoadCollectionRequestData("Orders", "OrderNum", "Customer = 'ames' ORDER BY Qty DESC", "", 0)), "OrderNum"));
            Assert.Equal(new[] { "4", "5" }, Column(Load(new LoadCollectionRequestData("Orders", "OrderNum", "Total > 70 AND Reference = '' AND OrderNum <= 5", "OrderNum", 0)), "OrderNum"));

            runtime.Sql("INSERT INTO IDOFilter VALUES ('Orders', 'limited', 'Status = ''Closed''')");
            IDORuntime.DiscardMetadataCache();
            try
            {
                // For user "limited", the stored filter keeps only the closed order 3. FilterIDO
                // reports that filter in parentheses.
                LoadCollectionResponseData limited = Load(new LoadCollectionRequestData("Orders", "OrderNum", "OrderNum <= 5", "", 0), "limited");
                Assert.Equal(new[] { "3" }, Column(limited, "OrderNum"));
                Assert.Equal("(Status = 'Closed')", limited.FilterIDO);
            }
            finally
            {
                runtime.Sql("DELETE FROM IDOFilter");
                IDORuntime.DiscardMetadataCache();
            }
        }

        [Fact]
        public void RecordCapPagesForwardAndBack()
        {
            // With a cap of 2 over orders 1 to 5 sorted by OrderNum, the first page is 1, 2. Next
            // from its bookmark gives 3, 4. Previous from that page's bookmark gives 1, 2 again,
            // with MoreItems false because no row comes before 1.
            LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum", "OrderNum <= 5", "OrderNum", 2);
            request.EnableBookmark = true;
            LoadCollectionResponseData first = Load(request);
            Assert.Equal(new[] { "1", "2" }, Column(first, "OrderNum"));
            Assert.True(first.MoreItems);

            request.LoadType = LoadCollectionType.Next;
            request.Bookmark = first.Bookmark;
            LoadCollectionResponseData second = Load(request);
            Assert.Equal(new[] { "3", "4" }, Column(second, "OrderNum"));
            Assert.True(second.MoreItems);

            request.LoadType = LoadCollectionType.Previous;
            request.Bookmark = second.Bookmark;
            LoadCollectionResponseData back = Load(request);
            Assert.Equal(new[] { "1", "2" }, Column(back, "OrderNum"));
            Assert.False(back.MoreItems);

            // Back from a page whose last sort value, Reference, is null: no row lies before a null.
            request = new LoadCollectionRequestData("Orders", "OrderNum", "OrderNum <= 5", "OrderNum, Reference", 2);
            request.EnableBookmark = true;
            // Each load's bookmark feeds the next request, so the Previous load starts from the
            // second page's bookmark.
            request.Bookmark = Load(request).Bookmark;
            request.LoadType = LoadCollectionType.Next;
            request.Bookmark = Load(request).Bookmark;
            request.LoadType = LoadCollectionType.Previous;
            Assert.Equal(new[] { "1", "2" }, Column(Load(request), "OrderNum"));
        }

        [Fact]
        public void ReadModeSetsTheIsolationLevel()
        {
            using (runtime.Enter())
            {
                IIDOMetadata orders = IDORuntime.GetMetadataCache().IDODefinitions.GetIDODefinition("Orders", "tester");
                LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum", "", "", 0);
                string filters;
                request.ReadMode = ReadMode.DirtyRead;
                // Builds the query with CommandBuilder without running it. DirtyRead puts READ
                // UNCOMMITTED at the start of the command text, and ForceCommittedRead leaves it
                // out.
                Assert.StartsWith("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", new CommandBuilder(orders).CreateQuery(request, null, out filters).PrimaryCommand.CommandText);
                request.ReadMode = ReadMode.ForceCommittedRead;
                Assert.DoesNotContain("UNCOMMITTED", new CommandBuilder(orders).CreateQuery(request, null, out filters).PrimaryCommand.CommandText);
            }
        }

        [Fact]
        public void DistinctReturnsEachValueOnceWithoutItemIDs()
        {
            LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "Status", "OrderNum <= 5", "Status", 0);
            request.Distinct = true;
            LoadCollectionResponseData response = Load(request);
            // Statuses of orders 1 to 5 come back once each, sorted, and the items carry no
            // ItemID.
            Assert.Equal(new[] { "Closed", "Open" }, Column(response, "Status"));
            Assert.Null(response.Items[0].ItemID);
        }

        [Fact]
        public void CustomLoadByProcedure()
        {
            LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum, Customer", "", "", 0);
            request.CustomLoadMethod = new CustomLoadMethod("LoadOpen");
            request.CustomLoadMethod.Parameters.Add("Ames");
            // LoadOpen is a procedure-backed custom load; for "Ames" it returns orders 1 and 5.
            // CalcTotal is not a custom load method, so using it as one throws.
            Assert.Equal(new[] { "1", "5" }, Column(Load(request), "OrderNum"));

            request.CustomLoadMethod = new CustomLoadMethod("CalcTotal");
            Assert.Equal("Method Orders.CalcTotal may not be specified as a custom load method.", Assert.Throws<MGException>(() => Load(request)).Message);
        }

        [Fact]
        public void PostQueryMethodWritesAProperty()
        {
            LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum, Qty", "OrderNum IN (1, 2)", "OrderNum", 0);
            // CalcTotal runs for each loaded row with OrderNum as input and Qty by-ref, so the Qty
            // column shows its output: 20 and 40 for orders 1 and 2.
            request.PostQueryCommand = "CalcTotal(OrderNum, Qty BYREF)";
            Assert.Equal(new[] { "20", "40" }, Column(Load(request), "Qty"));
        }

        [Fact]
        public void PreLoadHandlerSuppliesTheResponse()
        {
            LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum", "", "", 0);
            LoadCollectionResponseData supplied = new LoadCollectionResponseData(request);
            // The handler sets ResponsePayload before the load, and LoadCollection returns that
            // same object.
            LoadCollectionResponseData response = Load(request, prepare: ido => ido.PreLoadCollection += (s, e) => e.ResponsePayload = supplied);
            Assert.Same(supplied, response);
        }

        [Fact]
        public void FrameworkHandlerChangesReturnedValues()
        {
            // OrdersShoutSp upper-cases Customer. It is registered as a post-load handler for both
            // OrderLines and Orders.
            runtime.Sql(
                "INSERT INTO StandInRoutines VALUES ('OrdersShoutSp', 'P', '@Customer nvarchar(30) OUTPUT', NULL, 'SELECT upper(@Customer) AS Customer');" +
                "INSERT INTO EventHandlers (EventName, IDOName, Sequence, ProcedureName) VALUES ('IdoPostLoadCollection', 'OrderLines', 1, 'OrdersShoutSp')," +
                "('IdoPostLoadCollection', 'Orders', 1, 'OrdersShoutSp')");
            IDORuntime.DiscardMetadataCache();
            try
            {
                LoadCollectionResponseData response = Load(new LoadCollectionRequestData("Orders", "OrderNum, Customer", "OrderNum IN (1, 2)", "OrderNum", 0));
                Assert.Equal(new[] { "AMES", "BAKER" }, Column(response, "Customer"));
                LoadCollectionRequestData internalLoad = new LoadCollectionRequestData("Orders", "Customer", "OrderNum = 1", "", 0);
                // SuppressFrameworkEvents keeps the handler from running, so Customer stays
                // "Ames".
                internalLoad.SuppressFrameworkEvents();
                Assert.Equal("Ames", Load(internalLoad)[0, "Customer"].Value);
            }
            finally
            {
                runtime.Sql("DELETE FROM EventHandlers WHERE ProcedureName = 'OrdersShoutSp'");
                IDORuntime.DiscardMetadataCache();
            }
        }

        [Fact]
        public void MistakesInTheRequestAreReported()
        {
            // An unknown property in the list names the property and the IDO. The Lines property
            // is refused inside a filter.
            Assert.Equal("Property Nope not found on Orders IDO.",
                Assert.Throws<MGException>(() => Load(new LoadCollectionRequestData("Orders", "OrderNum, Nope", "", "", 0))).Message);
            Assert.Equal("The Orders.Lines property may not appear in a filter or expression.",
                Assert.Throws<MGException>(() => Load(new LoadCollectionRequestData("Orders", "OrderNum", "Lines = 1", "", 0))).Message);
        }
    }
}
