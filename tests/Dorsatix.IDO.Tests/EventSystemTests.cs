/*
 * Checks the event system against the shared runtime fixture. Handler rows are inserted with SQL
 * into EventHandlers and the metadata cache is discarded so the runtime reads them again. The
 * tests then read the handlers through the event cache, fire them through UpdateCollection, record
 * a suspended event directly, and raise an application event that returns output parameters.
 * HandlersChangeTheItemOrStopTheSave deletes its rows and discards the cache in a finally block.
 * The other tests that insert handler rows leave them in place.
 */
using System;
using System.Linq;
using Dorsatix.Core.Common;
using Dorsatix.EventSystem;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// Joins the Runtime test collection, so xUnit runs this class one test at a time with the
    /// other classes in that collection and passes the shared RuntimeFixture to the constructor.
    /// </summary>
    [Collection("Runtime")]
    public class EventSystemTests
    {
        private readonly RuntimeFixture runtime;

        public EventSystemTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Lets a test call FireApplicationEvent from ExtensionClassBase. The two true flags are
        /// passed unchanged, and parameters goes by ref so the caller sees the output values
        /// written back into its array.
        /// </summary>
        private class EventFiringClass : ExtensionClassBase
        {
            public bool Fire(string eventName, out string result, ref ApplicationEventParameter[] parameters)
            {
                return FireApplicationEvent(eventName, true, true, out result, ref parameters);
            }
        }

        [Fact]
        public void HandlersAreFoundForTheIDOAndTheInitiator()
        {
            // Three handlers: an insert handler with no initiator, an update handler that suspends
            // for initiator Form.Lines only, and a second suspending insert handler for Form.Lines
            // at sequence 2.
            runtime.Sql(
                "INSERT INTO EventHandlers (EventName, IDOName, Initiator, Sequence, Suspends, ProcedureName) VALUES " +
                "('IdoOnItemInsert', 'OrderLines', NULL, 1, 0, 'X'), ('IdoOnItemUpdate', 'OrderLines', 'Form.Lines', 1, 1, 'X')," +
                "('IdoOnItemInsert', 'OrderLines', 'Form.Lines', 2, 1, 'X')");
            IDORuntime.DiscardMetadataCache();
            using (runtime.Enter())
            {
                EventSystemCache cache = IDORuntime.GetEventSystemCache();
                // A key holding only the IDO name sees the initiator-free insert handler. It does
                // not see the Form.Lines update handler, yet it reports Form.Lines as an initiator
                // whose inserts suspend.
                using (ICacheLock<IDOEventInfo> any = cache[new IDOEventInfoKey("OrderLines")])
                {
                    Assert.True(any.Value.HasHandlersForEvent("IdoOnItemInsert"));
                    Assert.False(any.Value.HasHandlersForEvent("IdoOnItemUpdate"));
                    Assert.Equal(new[] { "Form.Lines" }, any.Value.GetSuspendingInsertEventInitiators());
                }
                // Adding "Form" and "Lines" to the key matches the Form.Lines initiator, so the
                // suspending update handler now applies. The using block disposes the cache lock
                // after the checks.
                using (ICacheLock<IDOEventInfo> form = cache[new IDOEventInfoKey("OrderLines", "Form", "Lines")])
                {
                    Assert.True(form.Value.WillEventSuspend("IdoOnItemUpdate"));
                    Assert.True(form.Value.HasHandlersForEvent("IdoOnItemInsert"));
                }
            }
        }

        [Fact]
        public void HandlersChangeTheItemOrStopTheSave()
        {
            // OrdersStatusSp returns "New " plus the first three letters of @Customer as the
            // Status output. OrdersQtySp returns 16 and an Infobar message when @Qty is zero or
            // less, and 0 otherwise. The inserts bind the first to inserts on Orders and the
            // second to updates.
            runtime.Sql(
                "INSERT INTO StandInRoutines VALUES ('OrdersStatusSp', 'P', '@Customer nvarchar(30), @Status nvarchar(10) OUTPUT', NULL, " +
                "'SELECT ''New '' || substr(@Customer, 1, 3) AS Status');" +
                "INSERT INTO StandInRoutines VALUES ('OrdersQtySp', 'P', '@Qty decimal(18,4), @Infobar nvarchar(2800) OUTPUT', NULL, " +
                "'SELECT CASE WHEN @Qty <= 0 THEN 16 ELSE 0 END AS RETURN_VALUE, CASE WHEN @Qty <= 0 THEN ''Quantity must be positive.'' END AS Infobar');" +
                "INSERT INTO EventHandlers (EventName, IDOName, Sequence, ProcedureName) VALUES " +
                "('IdoOnItemInsert', 'Orders', 1, 'OrdersStatusSp'), ('IdoOnItemUpdate', 'Orders', 1, 'OrdersQtySp')");
            IDORuntime.DiscardMetadataCache();
            try
            {
                using (runtime.Enter())
                using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
                {
                    UpdateCollectionRequestData insert = new UpdateCollectionRequestData("Orders");
                    insert.Items.Add(RuntimeFixture.Item(UpdateAction.Insert, 1, "OrderNum", 100, "Customer", "Zeta", "Qty", 1, "Status", "Open"));
                    ido.UpdateCollection(insert);
                    // Customer "Zeta" gives substr 1..3 = "Zet", so the stored Status is "New Zet"
                    // instead of the "Open" sent in the item.
                    Assert.Equal("New Zet", runtime.Scalar("SELECT Status FROM Orders WHERE OrderNum = 100"));

                    UpdateCollectionRequestData update = new UpdateCollectionRequestData("Orders");
                    update.Items.Add(RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 100, "Qty", 0));
                    // Qty 0 makes OrdersQtySp return 16 with its Infobar, so UpdateCollection
                    // throws and the Infobar text is the extracted message. Qty stays 1, so the
                    // update was not saved.
                    Exception ex = Assert.ThrowsAny<Exception>(() => ido.UpdateCollection(update));
                    Assert.Equal("Quantity must be positive.", MGException.ExtractMessages(ex));
                    Assert.Equal(1m, Convert.ToDecimal(runtime.Scalar("SELECT Qty FROM Orders WHERE OrderNum = 100")));
                }
            }
            finally
            {
                // Removes the handlers and the rows for order 100 from Orders and OrderNotes, then
                // discards the cache so later tests load metadata without these handlers.
                runtime.Sql("DELETE FROM EventHandlers WHERE IDOName = 'Orders'; DELETE FROM OrderNotes WHERE OrderNum = 100; DELETE FROM Orders WHERE OrderNum = 100");
                IDORuntime.DiscardMetadataCache();
            }
        }

        [Fact]
        public void SuspendedEventIsRecorded()
        {
            // Enters as user "approver" with initiator type Form and name OrderForm, which the
            // stored event shows joined as "Form.OrderForm".
            using (runtime.Enter("approver", "Form", "OrderForm"))
            using (IVirtualIDO ido = runtime.CreateIDO("Orders"))
            using (AppDB db = IDORuntime.Context.CreateAppDB())
            {
                UpdateCollectionRequestData request = new UpdateCollectionRequestData("Orders");
                IDOUpdateItem item = RuntimeFixture.Item(UpdateAction.Update, 1, "OrderNum", 3, "Qty", 99);
                request.Items.Add(item);
                // Suspends an update of order 3 over the connection from CreateAppDB. The row is
                // read back only after the using blocks have closed.
                EventHandlers.SuspendFrameworkEvent(EventSystemContext.Instance, new EventSystemItemSaveContext(ido, request, item),
                    db.Connection, "IdoOnItemUpdate", "approver", IDORuntime.ConfigurationName, IDORuntime.Context.SessionID);
            }
            Assert.Equal("IdoOnItemUpdate|Orders|Form.OrderForm|A0000000-0000-0000-0000-000000000003|approver",
                runtime.Scalar("SELECT EventName || '|' || IDOName || '|' || Initiator || '|' || RowPointer || '|' || UserName FROM SuspendedEvents WHERE UserName = 'approver'"));
        }

        [Fact]
        public void ApplicationEventReturnsOutputParameters()
        {
            // ApproveEventSp sets Approved to "no" when Amount as an int is over 100, else "yes",
            // and always sets Infobar to "Approval checked". The handler row has a NULL IDOName.
            runtime.Sql(
                "INSERT INTO StandInRoutines VALUES ('ApproveEventSp', 'P', '@EventParmId uniqueidentifier, @Amount nvarchar(20), @Approved nvarchar(3) OUTPUT, @Infobar nvarchar(2800) OUTPUT', NULL, " +
                "'SELECT CASE WHEN CAST(@Amount AS int) > 100 THEN ''no'' ELSE ''yes'' END AS Approved, ''Approval checked'' AS Infobar');" +
                "INSERT INTO EventHandlers (EventName, IDOName, Sequence, ProcedureName) VALUES ('Orders.Approve', NULL, 1, 'ApproveEventSp')");
            using (runtime.Enter())
            {
                ApplicationEventParameter[] parameters =
                {
                    new ApplicationEventParameter { Name = "Amount", Value = "50" },
                    new ApplicationEventParameter { Name = "Approved", Output = true },
                };
                string result;
                // Amount "50" is not over 100, so Approved comes back "yes" in the ref array, and
                // the Infobar text becomes result.
                Assert.True(new EventFiringClass().Fire("Orders.Approve", out result, ref parameters));
                Assert.Equal("Approval checked", result);
                Assert.Equal("yes", parameters.Single(p => p.Name == "Approved").Value);
            }
        }
    }
}
