using System;
using System.Collections;
using System.IO;
using AppServer;
using Dorsatix.Core.Common;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    /// <summary>
    /// The runtime, initialized once for the test run on a database made from the scripts and the
    /// test data; the working directory is its folder.
    /// </summary>
    public sealed class RuntimeFixture
    {
        public const string ConfigName = "Test";

        public RuntimeFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "dorsatix-runtime-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Database = TestDatabase.Create(Folder, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestData.sql")));
            File.WriteAllText(Path.Combine(Folder, "DorsatixConfigs.xml"),
                "<DorsatixConfigs LogFile='runtime.log'><Configuration Name='" + ConfigName + "' Application='TestApp'>" +
                "<Connection Type='App' Server='localhost' Database='" + Database + "'/>" +
                "<Connection Type='Admin' Server='localhost' Database='" + Database + "'/>" +
                "</Configuration><Application Name='TestApp' Company='Test Co'/></DorsatixConfigs>");
            Directory.SetCurrentDirectory(Folder);
            Manager = new RuntimeRequestManager();
            Status = Manager.Initialize(ConfigName, false, new LicenseService(), new SecurityService());
        }

        public string Folder { get; private set; }
        public string Database { get; private set; }
        public RuntimeRequestManager Manager { get; private set; }
        public IDORuntimeStatus Status { get; private set; }

        public static RuntimeSessionInfo Session(string user)
        {
            RuntimeSessionInfo session = new RuntimeSessionInfo();
            session.SessionID = Guid.NewGuid();
            session.UserName = user;
            session.BaseUserName = user;
            session.UserGroups = new string[0];
            session.BaseUserGroups = new string[0];
            session.PropertyMap = new Hashtable();
            return session;
        }

        /// <summary>
        /// Makes a RuntimeContext for the user's new session the ambient one, as ProcessRequest
        /// does, until disposed.
        /// </summary>
        public IDisposable Enter(string user = "tester", string initiatorType = null, string initiatorName = null)
        {
            Directory.SetCurrentDirectory(Folder);
            IDORequest request = new IDORequest(RequestType.LoadCollection, null);
            request.InitiatorType = initiatorType;
            request.InitiatorName = initiatorName;
            return new MGCallContext<IRuntimeContext>(new RuntimeContext(Session(user), request));
        }

        /// <summary>
        /// The IDO with the rights the security service grants, as RuntimeContext.CreateVirtualIDO
        /// makes it once the licence check has passed.
        /// </summary>
        public IVirtualIDO CreateIDO(string idoName)
        {
            IRuntimeContext context = IDORuntime.Context;
            IIDOMetadata metadata = IDORuntime.GetMetadataCache().IDODefinitions.GetIDODefinition(idoName, context.UserName);
            if (metadata == null)
                MGException.Throw("{0} is not a valid IDO name", idoName);
            ObjectPrivileges rights = context.SecurityInfo.GetUserPrivileges(context.UserName, SecuredObjectType.IDO, idoName, idoName);
            return new VirtualIDO(metadata, rights);
        }

        /// <summary>
        /// Invokes the IDO's method behind the licence check, for the default user.
        /// </summary>
        public InvokeResponseData Invoke(string idoName, string method, params object[] parameters)
        {
            InvokeRequestData request = new InvokeRequestData();
            request.IDOName = idoName;
            request.MethodName = method;
            foreach (object parameter in parameters)
                request.Parameters.Add(parameter);
            using (Enter())
            using (IVirtualIDO ido = CreateIDO(idoName))
                return ido.Invoke(request);
        }

        /// <summary>
        /// An item of the action; its properties are modified but for the key OrderNum of an
        /// update or a delete.
        /// </summary>
        public static IDOUpdateItem Item(UpdateAction action, int itemNumber, params object[] nameValues)
        {
            IDOUpdateItem item = new IDOUpdateItem(action, null, itemNumber);
            for (int i = 0; i < nameValues.Length; i += 2)
                item.Properties.Add((string)nameValues[i], nameValues[i + 1], action == UpdateAction.Insert || (string)nameValues[i] != "OrderNum");
            return item;
        }

        /// <summary>
        /// The image of an assembly built beside the tests.
        /// </summary>
        public static byte[] Image(string assembly)
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        }

        /// <summary>
        /// Runs SQL on the test database outside the runtime.
        /// </summary>
        public void Sql(string sql)
        {
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql)
        {
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// A plain connection to the database, with the functions that its defaults and triggers call.
        /// </summary>
        private Microsoft.Data.Sqlite.SqliteConnection Open()
        {
            var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Database + ";Default Timeout=30");
            con.Open();
            con.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), false);
            con.CreateFunction("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
            return con;
        }
    }

    [CollectionDefinition("Runtime")]
    public class RuntimeCollection : ICollectionFixture<RuntimeFixture>
    {
    }
}
