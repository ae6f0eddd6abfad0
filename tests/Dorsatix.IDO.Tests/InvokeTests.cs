/*
 * Exercises method invocation through runtime.Invoke. It covers stored-procedure methods, methods
 * of the imported OrdersExtension assembly, the dynamic SP! IDO, intrinsic methods, transaction
 * rollback and parameter checks. Arguments are positional, IDONull.Value fills the output slots,
 * and results come back as strings in InvokeResponseData. Import stores the assembly in the
 * configuration and discards the metadata cache so the next lookup reloads metadata. The import
 * tests read the ido_CustomAssembly, ido_Collections and ido_Methods rows written with and without
 * a lock owner, and delete the development rows in a finally block.
 */
using System;
using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    [Collection("Runtime")]
    public class InvokeTests
    {
        private readonly RuntimeFixture runtime;

        public InvokeTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Imports the test extension assembly as the host's --import does, then lets the runtime see it.
        /// </summary>
        private static void Import(string lockedBy)
        {
            IDORuntime.ImportExtensionClassAssembly(RuntimeFixture.ConfigName, lockedBy, RuntimeFixture.Image("OrdersExtension"), null);
            // Without the discard, cached metadata loaded earlier in the run would still be used.
            IDORuntime.DiscardMetadataCache();
        }

        [Fact]
        public void StoredProcedureMethodReturnsItsOutputsAndCode()
        {
            // For order 2, CalcTotal returns 0 and writes 40 into the by-ref second parameter.
            InvokeResponseData response = runtime.Invoke("Orders", "CalcTotal", 2, IDONull.Value, IDONull.Value);
            Assert.Equal("0", response.ReturnValue);
            Assert.Equal("40", response.Parameters[1].Value);
            Assert.True(response.Parameters[1].ByRef);

            // Order 999 does not exist, so the procedure returns 16 and puts its message in the
            // third parameter.
            response = runtime.Invoke("Orders", "CalcTotal", 999, IDONull.Value, IDONull.Value);
            Assert.Equal("16", response.ReturnValue);
            Assert.Equal("Order 999 does not exist.", response.Parameters[2].Value);
        }

        [Fact]
        public void ExtensionClassMethodFromTheImportedAssemblyFillsItsByRefParameter()
        {
            Import(null);
            // ScaleQty comes from the imported class. Its third parameter comes back by-ref as a
            // string holding 30, parsed as a decimal for the comparison.
            InvokeResponseData response = runtime.Invoke("Orders", "ScaleQty", 2, "1.5", IDONull.Value);
            Assert.Equal("0", response.ReturnValue);
            Assert.Equal(30m, decimal.Parse(response.Parameters[2].Value));
            Assert.True(response.Parameters[2].ByRef);
        }

        [Fact]
        public void DynamicSpIDOAndIntrinsicMethods()
        {
            // An IDO name prefixed SP! exposes the procedure itself, giving 60 for order 3.
            // SxGetAutoNumberMax returns the largest OrderNum among Ames orders; these are orders
            // 1 and 5, so the result is 5.
            Assert.Equal("60", runtime.Invoke("SP!OrdersCalcTotalSp", "OrdersCalcTotalSp", 3, IDONull.Value, IDONull.Value).Parameters[1].Value);
            Assert.Equal("5", runtime.Invoke("Orders", "SxGetAutoNumberMax", "OrderNum", "Customer = 'Ames'").ReturnValue);
        }

        [Fact]
        public void FailingCodeRollsTheMethodsTransactionBack()
        {
            // Order 230 has Qty 500, so Approve fails with 16 and the approver message. Status is
            // still "Open", so any change Approve made was rolled back. This row is not deleted
            // afterward.
            runtime.Sql("INSERT INTO Orders (OrderNum, Qty) VALUES (230, 500)");
            InvokeResponseData response = runtime.Invoke("SpecialOrders", "Approve", 230, IDONull.Value);
            Assert.Equal("16", response.ReturnValue);
            Assert.Equal("Orders over 100 need an approver.", response.Parameters[1].Value);
            Assert.Equal("Open", runtime.Scalar("SELECT Status FROM Orders WHERE OrderNum = 230"));
        }

        [Fact]
        public void ExtensionCustomLoadGetsTheUsersGeneratedIdoFilter()
        {
            Import(null);
            // Gives user tester a filter of Status = 'Closed'. LoadLarge with 20 then returns only
            // order 3 (Cole), so the extension's custom load received the user's filter.
            runtime.Sql("INSERT INTO IDOFilter VALUES ('Orders', 'tester', 'Status = ''Closed''')");
            IDORuntime.DiscardMetadataCache();
            try
            {
                LoadCollectionRequestData request = new LoadCollectionRequestData("Orders", "OrderNum, Customer", "", "", 0);
                request.CustomLoadMethod = new CustomLoadMethod("LoadLarge");
                request.CustomLoadMethod.Parameters.Add(20);
                LoadCollectionResponseData response;
                using (runtime.Enter())
                using (IVirtualIDO vido = runtime.CreateIDO("Orders"))
                    response = vido.LoadCollection(request);
                Assert.Equal("3", response.Items[0].PropertyValues[0].Value);
                Assert.Equal("Cole", response.Items[0].PropertyValues[1].Value);
                Assert.Single(response.Items);
            }
            finally
            {
                runtime.Sql("DELETE FROM IDOFilter");
                IDORuntime.DiscardMetadataCache();
            }
        }

        [Fact]
        public void InvokeRefusesWhatTheMethodCannotTake()
        {
            Import(null);
            // ScaleQty takes three arguments, so two fail the count check. "two" cannot become the
            // Int32 in position 0. An unknown method is reported as not found. LoadLarge is a
            // custom load method, so Invoke refuses it.
            Assert.Equal("Wrong number of parameters in call to ScaleQty method.",
                Assert.Throws<MGException>(() => runtime.Invoke("Orders", "ScaleQty", 2, "1.5")).Message);
            Assert.Equal("Error calling ScaleQty method.  Unable to coerce parameter 0 [two] to data type Int32",
                Assert.Throws<MGException>(() => runtime.Invoke("Orders", "ScaleQty", "two", "1.5", IDONull.Value)).Message);
            Assert.Equal("Method Orders.Nothing not found.",
                Assert.Throws<MGException>(() => runtime.Invoke("Orders", "Nothing")).Message);
            Assert.Equal("Method Orders.LoadLarge is a custom load method and my not be invoked directly.",
                Assert.Throws<MGException>(() => runtime.Invoke("Orders", "LoadLarge", 20)).Message);
        }

        [Fact]
        public void ImportStoresTheImageAndWithALockOwnerLinksTheClassAndMethods()
        {
            // Without a lock owner, the image is stored with DevelopmentFlag 0 and no LockBy, and
            // no development method rows are written.
            Import(null);
            Assert.Equal((long)RuntimeFixture.Image("OrdersExtension").Length, runtime.Scalar(
                "SELECT length(AssemblyImage) FROM ido_CustomAssembly WHERE AssemblyName = 'OrdersExtension' AND DevelopmentFlag = 0 AND LockBy IS NULL"));
            Assert.Equal(0L, runtime.Scalar("SELECT COUNT(*) FROM ido_Methods WHERE DevelopmentFlag = 1"));

            // Adds an Orders collection row checked out by "developer" with DevelopmentFlag 1. An
            // import by another owner is refused and stores no assembly for that owner.
            runtime.Sql("INSERT INTO ido_Collections (CollectionName, ServerName, DevelopmentFlag, LockBy) VALUES ('Orders', 'Sales', 1, 'developer')");
            try
            {
                Assert.Equal("Failed to associate OrdersExtension class with the Orders IDO.  IDO does not exist or it is checked out by another user.",
                    Assert.Throws<MGException>(() => Import("someone")).Message);
                Assert.Equal(0L, runtime.Scalar("SELECT COUNT(*) FROM ido_CustomAssembly WHERE LockBy = 'someone'"));

                // The lock owner's import links the class to the checked-out collection. It writes
                // development rows for LoadLarge and ScaleQty with the type and TxnFlag values
                // shown, and stores the assembly with DevelopmentFlag 1.
                Import("developer");
                Assert.Equal("OrdersExtension|OrdersExtension|OrdersExtension", runtime.Scalar(
                    "SELECT CustomAssemblyName || '|' || ExtClassNamespace || '|' || ExtClassName FROM ido_Collections WHERE LockBy = 'developer'"));
                Assert.Equal("LoadLarge 3 0, ScaleQty 2 0", runtime.Scalar(
                    "SELECT group_concat(MethodName || ' ' || MethodType || ' ' || TxnFlag, ', ') FROM (SELECT * FROM ido_Methods WHERE DevelopmentFlag = 1 ORDER BY MethodName)"));
                Assert.Equal(1L, runtime.Scalar("SELECT DevelopmentFlag FROM ido_CustomAssembly WHERE LockBy = 'developer'"));
            }
            finally
            {
                runtime.Sql("DELETE FROM ido_Collections WHERE DevelopmentFlag = 1; DELETE FROM ido_Methods WHERE DevelopmentFlag = 1; DELETE FROM ido_CustomAssembly WHERE DevelopmentFlag = 1");
            }
        }

        [Fact]
        public void ImportRefusesAnAssemblyWithoutTheAttributeAndAnUnknownConfiguration()
        {
            // The two refusals throw different types: ApplicationException for an assembly without
            // the attribute, and MGException for an unknown configuration.
            Assert.Equal("AppServer is not a valid IDO extension class assembly.  IDOExtensionClassAssembly attribute not found.",
                Assert.Throws<ApplicationException>(() => IDORuntime.ImportExtensionClassAssembly(RuntimeFixture.ConfigName, null, RuntimeFixture.Image("AppServer"), null)).Message);
            Assert.Equal("Configuration Nope not found.",
                Assert.Throws<MGException>(() => IDORuntime.ImportExtensionClassAssembly("Nope", null, RuntimeFixture.Image("OrdersExtension"), null)).Message);
        }

        [Fact]
        public void ClassNotesFlagTellsWhetherATableHasNotes()
        {
            // The flag is "0" until a ClassNotes row exists for Orders, then "1". The note row is
            // left in place after the test.
            Assert.Equal("0", runtime.Invoke("ClassNotes", "GetClassNotesFlag", "Orders", IDONull.Value).Parameters[1].Value);
            runtime.Sql("INSERT INTO ClassNotes (TableName, NoteSeq, NoteText) VALUES ('Orders', 1, 'Check the reference.')");
            Assert.Equal("1", runtime.Invoke("ClassNotes", "GetClassNotesFlag", "Orders", IDONull.Value).Parameters[1].Value);
        }
    }
}
