/*
 * Tests UpdateCollection on the Orders IDO against the shared runtime database. Each test seeds
 * rows with runtime.Sql, saves a request built from RuntimeFixture.Item through an IDO made inside
 * an ambient context, and reads columns back outside the runtime. The tests cover mixed actions,
 * optimistic locking, refresh, custom-save failure, rollback, per-item transactions, unique-key
 * messages and suspending event handlers. Some paths are private, and those are reached by
 * reflection on RuntimeRequestManager and VirtualIDO. The database is shared, so each test uses
 * its own order numbers and removes the handler it adds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    [Collection("Runtime")]
    public class UpdateCollectionTests
    {
        private readonly RuntimeFixture runtime;

        public UpdateCollectionTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Enters a context for the default user, builds the IDO, lets prepare adjust it, then
        /// saves. The IDO is disposed before the context.
        /// </summary>
        private UpdateCollectionResponseData Save(UpdateCollectionRequestData request, Action<IVirtualIDO> prepare = null)
        {
            using (runtime.Enter())
            using (IVirtualIDO ido = runtime.CreateIDO(request.IDOName))
            {
                if (prepare != null)
                    prepare(ido);
                return ido.UpdateCollection(request);
            }
        }

        private static UpdateCollectionRequestData Request(params IDOUpdateItem[] items)
        {
            UpdateCollectionRequestData request = new UpdateCollectionRequestData("Orders");
            request.Items.AddRange(items);
            return request;
        }

        /// <summary>
        /// Reads one column of one order outside the runtime. With no such row, ExecuteScalar gives
        /// null.
        /// </summary>
        private object Value(string column, int order)
        {
            return runtime.Scalar("SELECT " + column + " FROM Orders WHERE OrderNum = " + order);
        }

        [Fact]
        public void InsertUpdateAndDeleteInOneRequest()
        {
            // Order 200 is to be updated and 201 deleted by the same request that inserts 202.
            runtime.Sql("INSERT INTO Orders (OrderNum, Customer) VALUES (200, 'Old'), (201, 'Gone')");
            UpdateCollectionResponseData response = Save(Request(
                RuntimeFixture.Item(UpdateAction.Insert, 1, "OrderNum", 202, "Customer", "New", "Qty", 3, "Note", "fresh"),
                RuntimeFixture.Item(UpdateAction.Update, 2, "OrderNum", 200, "Customer", "Changed"),
                RuntimeFixture.Item(UpdateAction.Delete, 3, "OrderNum", 201)));

            // The response carries the updated item 2, then the inserted item 1. The deleted item
            // 3 does not appear.
            Assert.Equal(new[] { 2, 1 }, response.Items.Select(i => i.ItemNumber));
            Assert.Equal("New", Value("Customer", 202));
            // Note is saved to the OrderNotes table, not to Orders.
            Assert.Equal("fresh", runtime.Scalar("SELECT Note FROM OrderNotes WHERE OrderNum = 202"));
            // The insert gave no RowPointer, yet the row has one of 36 characters, the length of a
            // hyphenated GUID.
            Assert.Equal(36, ((string)Value("RowPointer", 202)).Length);
            Assert.Equal("Changed", Value("Customer", 200));
            // Null because no row for order 201 remains.
            Assert.Null(Value("Customer", 201));
        }

        [Fact]
        public void OptimisticLockFailsWhenTheRowChangedAfterLoading()
        {
            string itemID;
            // The loaded item's ID records the row ID and record date as read.
            using (runtime.Enter())
            using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
                itemID = ido.LoadCollection(new LoadCollectionRequestData("Orders", "OrderNum, Qty", "OrderNum = 4", "", 0)).Items[0].ItemID;
            // Changing RecordDate outside the runtime makes the ID's date stale.
            runtime.Sql("UPDATE Orders SET Qty = 41, RecordDate = '2026-02-02 00:00:00.000' WHERE OrderNum = 4");

            // The item carries only Qty, so the row is found through the item ID.
            IDOUpdateItem item = RuntimeFixture.Item(UpdateAction.Update, 1, "Qty", 42);
            item.ItemID = itemID;
            item.UseOptimisticLocking = true;
            UpdateCollectionException ex = Assert.Throws<UpdateCollectionException>(() => Save(Request(item)));
            Assert.Equal("The record was changed by another user after it was read. Refresh it and make the change again.", ex.Message);
            // ErrorItem is the failing item's number as text.
            Assert.Equal("1", ex.ErrorItem);
            // Qty still holds the outside value, so the save wrote nothing. SQLite returns the
            // integer as a long.
            Assert.Equal(41L, Value("Qty", 4));
        }

        [Fact]
        public void UpdateByKeysAndRefreshReturnsANewItemID()
        {
            // A fixed RowPointer lets the refreshed item ID be checked against it.
            runtime.Sql("INSERT INTO Orders (OrderNum, RecordDate, RowPointer) VALUES (210, '2026-01-01', 'A0000000-0000-0000-0000-000000000210')");
            // The empty _ItemId property is filled by the refresh with the new ID.
            UpdateCollectionRequestData request = Request(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 210, "Status", "Held", "_ItemId", ""));
            request.RefreshAfterUpdate = true;
            IDOUpdateItem saved = Save(request).Items.Single();

            Assert.Equal("Held", Value("Status", 210));
            UpdateItemID id = UpdateItemID.Parse(saved.ItemID);
            Assert.Equal(new Guid("A0000000-0000-0000-0000-000000000210"), id.GetRowID("o"));
            // The save changed the record date, so the refreshed ID holds a new date.
            Assert.NotEqual(new DateTime(2026, 1, 1), id.GetRecordDate("o"));
            Assert.Equal(saved.ItemID, saved.Properties["_ItemId"].Value);
            Assert.Equal("Held", saved.Properties["Status"].Value);
        }

        [Fact]
        public void CustomSaveFailureStopsTheSaveWithItsMessage()
        {
            UpdateCollectionRequestData request = Request(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 5, "Qty", 5000));
            // CheckQty runs after the standard save and reports through its MESSAGE argument.
            request.CustomUpdate = "STD, CheckQty(OrderNum, Qty, MESSAGE)";
            Assert.Equal("Quantity 5000 is over the limit.", Assert.Throws<UpdateCollectionException>(() => Save(request)).Message);
            // Qty keeps its stored 50, so the standard update that ran before the failing step was
            // rolled back.
            Assert.Equal(50L, Value("Qty", 5));
        }

        [Fact]
        public void AFailingItemRollsTheWholeRequestBack()
        {
            // Item 2 targets order 999, which does not exist, and its failure also undoes item 1.
            Assert.Throws<UpdateCollectionException>(() => Save(Request(
                RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 1, "Customer", "Rolled"),
                RuntimeFixture.Item(UpdateAction.Update, 2, "OrderNum", 999, "Customer", "Nobody"))));
            Assert.Equal("Ames", Value("Customer", 1));
        }

        [Fact]
        public void OneItemPerTransactionKeepsEarlierItemsAndReportsThePath()
        {
            // Items 2 and 3 share Reference R1, so only item 3 breaks the unique key.
            UpdateCollectionRequestData request = Request(
                RuntimeFixture.Item(UpdateAction.Insert, 1, "OrderNum", 300, "Customer", "Kept"),
                RuntimeFixture.Item(UpdateAction.Insert, 2, "OrderNum", 301, "Customer", "Bad", "Reference", "R1"),
                RuntimeFixture.Item(UpdateAction.Insert, 3, "OrderNum", 302, "Customer", "Bad", "Reference", "R1"));
            request.TxnScope = TxnScope.Item;

            // The per-item save of RuntimeRequestManager, run behind the licence check on this IDO.
            MethodInfo save = typeof(RuntimeRequestManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == "SaveEachUpdatedInsertedItem" && m.GetParameters().Length == 4);
            // Creates the private path-tracking argument with its non-public constructor. It
            // records which item is being saved.
            object path = Activator.CreateInstance(save.GetParameters()[3].ParameterType, true);
            UpdateCollectionResponseData response = new UpdateCollectionResponseData(request);
            using (runtime.Enter())
            using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
            {
                // Reflection wraps the save's exception in TargetInvocationException, so the
                // message is read from InnerException.
                TargetInvocationException ex = Assert.Throws<TargetInvocationException>(() => save.Invoke(runtime.Manager, new object[] { ido, request, response, path }));
                Assert.Equal("Another order has this reference.", ex.InnerException.Message);
            }
            // The path names item 3, the one that failed.
            Assert.Equal("3", path.GetType().GetMethod("GetCurrentContext").Invoke(path, null));
            // Items 1 and 2 were each saved in their own transaction before item 3 failed, and
            // they stay in the response and in the table.
            Assert.Equal(new[] { 300, 301 }, response.Items.Select(i => i.Properties["OrderNum"].GetValue<int>()));
            Assert.Equal("Kept", Value("Customer", 300));
            Assert.Equal("R1", Value("Reference", 301));
        }

        [Fact]
        public void UniqueKeyViolationGivesTheConstraintsMessage()
        {
            // Order 1 takes REF-1 first, so giving it to order 2 violates the unique key.
            runtime.Sql("UPDATE Orders SET Reference = 'REF-1' WHERE OrderNum = 1");
            UpdateCollectionException ex = Assert.Throws<UpdateCollectionException>(() => Save(Request(RuntimeFixture.Item(UpdateAction.Update, 7, "OrderNum", 2, "Reference", "REF-1"))));
            Assert.Equal("Another order has this reference.", ex.Message);
            Assert.Equal("7", ex.ErrorItem);
        }

        /// <summary>
        /// Finds a non-public instance method of VirtualIDO by name, for the suspend steps below.
        /// </summary>
        private static MethodInfo Private(string name)
        {
            return typeof(VirtualIDO).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        [Fact]
        public void SuspendingHandlerStopsAtTheLicenceAndItsTestSaveRollsBack()
        {
            runtime.Sql(
                "INSERT INTO Orders (OrderNum, Qty, RowPointer) VALUES (220, 30, 'A0000000-0000-0000-0000-000000000220');" +
                "INSERT INTO StandInRoutines VALUES ('OrdersApprovalSp', 'P', '@Qty decimal(18,4), @Infobar nvarchar(2800) OUTPUT', NULL, " +
                "'SELECT CASE WHEN (SELECT v.VariableValue FROM SessionVariables v JOIN SessionContextNames s ON s.SessionID = v.SessionID " +
                "WHERE s.ProcessID = @@SPID AND v.VariableName = ''Suspend_ValidatingMode'') = ''1'' AND @Qty > 100 THEN 16 ELSE 0 END AS RETURN_VALUE, " +
                "''Orders over 100 need a valid approver.'' AS Infobar');" +
                "INSERT INTO EventHandlers (EventName, IDOName, Sequence, Suspends, ProcedureName) VALUES ('IdoOnItemUpdate', 'Orders', 1, 1, 'OrdersApprovalSp')");
            // Drops cached metadata, so the next IDO is built with the new event handler.
            IDORuntime.DiscardMetadataCache();
            try
            {
                // The test save of a suspended item runs on an IDO made through CreateVirtualIDO,
                // which the licence refuses.
                Assert.Equal("User is not licensed for Orders IDO",
                    Assert.Throws<MGException>(() => Save(Request(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 220, "Qty", 5)))).Message);

                // Behind the check, the test save fires the suspending handler in validating mode
                // and is rolled back.
                using (runtime.Enter())
                using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
                {
                    ((IVirtualIDOInternal)ido).DoSuspendingSaveAndRollBack(Request(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 220, "Qty", 7)));
                    // Qty 7 passes the handler, while Qty 500 fails with the routine's message.
                    Assert.Equal("Orders over 100 need a valid approver.", Assert.ThrowsAny<Exception>(() =>
                        ((IVirtualIDOInternal)runtime.CreateIDO("Orders")).DoSuspendingSaveAndRollBack(Request(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 220, "Qty", 500)))).Message);
                }
                // Both test saves were rolled back: Qty stays 30 and no suspended event was
                // recorded.
                Assert.Equal(30L, Value("Qty", 220));
                Assert.Equal(0L, runtime.Scalar("SELECT COUNT(*) FROM SuspendedEvents WHERE RowPointer = 'A0000000-0000-0000-0000-000000000220' AND UserName = 'tester'"));

                // The steps UpdateCollection takes after the test save: the item becomes an update of
                // the flag alone, saved with the attachments step, then the suspended event is recorded.
                using (runtime.Enter())
                using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
                {
                    IDOUpdateItem original = RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 220, "Qty", 500);
                    // Replaces the original item with an update of the suspend flag alone.
                    UpdateCollectionRequestData request = Request((IDOUpdateItem)Private("CreateSuspendFlagUpdateItem").Invoke(ido, new object[] { original }));
                    request.CustomUpdate = "STD,SuspendAttachments('Orders',RowPointer),REF";
                    // Runs the save as an UpdateCollectionCommand inside a context that requires a
                    // transaction.
                    UpdateCollectionCommand cmd = new UpdateCollectionCommand(new CommandRunner((ICommandContext)ido));
                    cmd.RequestData = request;
                    ExecutionContextFactory.CreateContext(ExecutionContextType.TransactionRequired).RunCommand(cmd);
                    // Records a suspended event for the original item, not for the flag update.
                    Private("PostSuspendedItemEvents").Invoke(ido, new object[] { request, new List<IDOUpdateItem> { original } });
                }
                // Qty is unchanged while InWorkflow is set, so only the flag was saved.
                Assert.Equal(30L, Value("Qty", 220));
                Assert.Equal(1L, Value("InWorkflow", 220));
                Assert.Equal(1L, runtime.Scalar("SELECT COUNT(*) FROM SuspendedAttachments WHERE TableName = 'Orders' AND RowPointer = 'A0000000-0000-0000-0000-000000000220'"));
                Assert.Equal("IdoOnItemUpdate", runtime.Scalar("SELECT EventName FROM SuspendedEvents WHERE RowPointer = 'A0000000-0000-0000-0000-000000000220' AND UserName = 'tester'"));
            }
            finally
            {
                // Removes the suspending handler and drops cached metadata, so later tests on this
                // shared database save Orders without suspension.
                runtime.Sql("DELETE FROM EventHandlers WHERE ProcedureName = 'OrdersApprovalSp'");
                IDORuntime.DiscardMetadataCache();
            }
        }
    }
}
