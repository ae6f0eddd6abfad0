/*
 * Drives the runtime through RuntimeRequestManager as a host does. Each test sends an XML request
 * string for the "host" session and decodes the payload with PayloadBase.FromXml. The tests cover
 * the initialization status and log, listing IDO names, property info before and after a metadata
 * discard, suspending-insert info, and the licence refusing a load. Errors in these requests come
 * back as a null Payload with ErrorMessage set rather than as exceptions.
 */
using System.IO;
using System.Linq;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// The runtime as the host calls it: RuntimeRequestManager with the application server's
    /// licence and security services.
    /// </summary>
    [Collection("Runtime")]
    public class HostTests
    {
        private readonly RuntimeFixture runtime;

        public HostTests(RuntimeFixture runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Every request in this class uses one session named "host".
        /// </summary>
        private IDORequestResult Process(string request)
        {
            return runtime.Manager.ProcessRequest(RuntimeFixture.Session("host"), request);
        }

        [Fact]
        public void InitializeReportsItsStatus()
        {
            // The fixture has already initialized the runtime, so a second Initialize with a new
            // manager reports AlreadyInitialized.
            Assert.Equal(IDORuntimeStatus.Ready, runtime.Status);
            Assert.Equal(IDORuntimeStatus.AlreadyInitialized, new RuntimeRequestManager().Initialize(RuntimeFixture.ConfigName, false, new AppServer.LicenseService(), new AppServer.SecurityService()));
            Assert.False(IDORuntime.IsValidConfiguration("NoSuchConfig"));
            // The initialization line is written to runtime.log in the fixture's folder.
            Assert.Contains("Initialize IDO runtime app domain [Test], status=Ready", File.ReadAllText(Path.Combine(runtime.Folder, "runtime.log")));
        }

        [Fact]
        public void GetIDONamesListsTheIDOs()
        {
            IDORequestResult result = Process("<IDORequest RequestType='GetIDONames'/>");
            string[] names = ((GetIDONamesResponseData)PayloadBase.FromXml(result.Payload)).IDONames;
            Assert.Contains("Orders", names);
            Assert.Contains("UserDefinedFields", names);
        }

        [Fact]
        public void GetPropertyInfoAnswersAfterADiscard()
        {
            // Discarding first shows that property info is built again on demand after the cache
            // is emptied.
            runtime.Manager.DiscardMetadataCache();
            IDORequestResult result = Process("<IDORequest RequestType='GetPropertyInfo'><GetPropertyInfoRequestData IDOName='Orders'/></IDORequest>");
            GetPropertyInfoResponseData info = (GetPropertyInfoResponseData)PayloadBase.FromXml(result.Payload);
            Assert.Equal("Orders", info.PrimaryBaseTable);
            Assert.Equal("sCustomer", info.Properties.Single(p => p.Name == "Customer").LabelStringID);
            // A default value comes back as text, whether it is an expression such as getdate() or
            // a literal such as Open.
            Assert.Equal("getdate()", info.Properties.Single(p => p.Name == "RecordDate").DefaultValue);
            Assert.Equal("Open", info.Properties.Single(p => p.Name == "Status").DefaultValue);

            // An unknown IDO gives no payload and an error message. Orders with no handler rows
            // reports no suspend handler for inserts.
            result = Process("<IDORequest RequestType='GetPropertyInfo'><GetPropertyInfoRequestData IDOName='Nothing'/></IDORequest>");
            Assert.Null(result.Payload);
            Assert.Equal("GetPropertyInfo: Nothing IDO not found.", result.ErrorMessage);
            Assert.False(runtime.Manager.GetIDOSuspendEventInfo("Orders", "IdoOnItemInsert").HasSuspendHandler);
        }

        [Fact]
        public void GetPropertyInfoTellsOfSuspendingInserts()
        {
            // Adds a suspending insert handler for initiator Form.OrderForm and discards the cache
            // so the next request sees it. The finally block removes the handler and discards the
            // cache again.
            runtime.Sql("INSERT INTO EventHandlers (EventName, IDOName, Initiator, Sequence, Suspends, ProcedureName) VALUES ('IdoOnItemInsert', 'Orders', 'Form.OrderForm', 1, 1, 'X')");
            runtime.Manager.DiscardMetadataCache();
            try
            {
                // IncludeSuspendingInsertInfo='true' asks for InsertPostedToWorkflow and the names
                // of the initiators whose inserts suspend.
                IDORequestResult result = Process("<IDORequest RequestType='GetPropertyInfo'><GetPropertyInfoRequestData IDOName='Orders' IncludeSuspendingInsertInfo='true'/></IDORequest>");
                GetPropertyInfoResponseData info = (GetPropertyInfoResponseData)PayloadBase.FromXml(result.Payload);
                Assert.True(info.InsertPostedToWorkflow);
                Assert.Equal(new[] { "Form.OrderForm" }, info.SuspendingInsertInitiatorNames);
            }
            finally
            {
                runtime.Sql("DELETE FROM EventHandlers WHERE IDOName = 'Orders'");
                runtime.Manager.DiscardMetadataCache();
            }
        }

        [Fact]
        public void IDORequestsAreRefusedByTheLicence()
        {
            // The host session is refused a data load on Orders: the result has no payload and
            // carries the licence message.
            IDORequestResult result = Process("<IDORequest RequestType='LoadCollection'><LoadCollectionRequestData IDOName='Orders' PropertyList='OrderNum'/></IDORequest>");
            Assert.Null(result.Payload);
            Assert.Equal("User is not licensed for Orders IDO", result.ErrorMessage);
        }
    }
}
