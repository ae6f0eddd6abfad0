/*
 * Tests the protocol classes alone, with no database or runtime. Request XML is parsed into an
 * IDORequest, cast to its typed payload, and checked field by field. Response payloads are built
 * from their requests, serialized with ToXml and read back through PayloadBase.FromXml. The
 * smaller parsers are also checked: update item IDs, property lists, post-query method specs and
 * save sequences. The Payload helper makes every request test also check that serializing, parsing
 * and serializing again gives the same text.
 */
using System;
using System.Linq;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Protocol;
using Xunit;

namespace Dorsatix.IDO.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Parses the request and casts its payload to T, so a wrong payload type fails with
        /// InvalidCastException. The round-trip check compares ToXml before and after a reparse. It
        /// proves the serialized form is stable, not that it matches the input text.
        /// </summary>
        private static T Payload<T>(string xml) where T : PayloadBase
        {
            IDORequest request = IDORequest.FromXml(xml);
            T payload = (T)request.GetRequestPayload();
            // The request travels back to the same text.
            Assert.Equal(request.ToXml(), IDORequest.FromXml(request.ToXml()).ToXml());
            return payload;
        }

        [Fact]
        public void LoadCollectionRequest()
        {
            // Attribute values use XML entities, so the parsed Filter and Bookmark hold the
            // decoded '>' and '<' characters.
            IDORequest request = IDORequest.FromXml(
                "<IDORequest RequestType='LoadCollection' InitiatorType='Form' InitiatorName='Orders' SourceName='src' TargetName='tgt'>" +
                "<LoadCollectionRequestData IDOName='Orders' PropertyList='OrderNum, Qty,Note' Filter=\"Qty &gt; 1 ORDER BY Qty\" RecordCap='5' " +
                "EnableBookmark='true' Bookmark='&lt;B/&gt;' LoadType='Next' ReadMode='Uncommitted'>" +
                "<CustomLoadMethod Name='Load'><Parameters><InvokeParameter Value='7'/></Parameters></CustomLoadMethod>" +
                "<NestedRequests><LoadCollectionRequestData IDOName='Lines' PropertyList='Line' LoadCap='2'>" +
                "<LinkBy><PropertyPair ParentProperty='OrderNum' ChildProperty='OrderNum'/></LinkBy></LoadCollectionRequestData></NestedRequests>" +
                "</LoadCollectionRequestData></IDORequest>");
            Assert.Equal(RequestType.LoadCollection, request.RequestType);
            Assert.Equal("Form", request.InitiatorType);
            Assert.Equal("tgt", request.TargetName);
            LoadCollectionRequestData data = (LoadCollectionRequestData)request.GetRequestPayload();
            // The entries come back trimmed: " Qty" in the attribute becomes "Qty".
            Assert.Equal(new[] { "OrderNum", "Qty", "Note" }, data.PropertyList.List);
            Assert.Equal("Qty > 1 ORDER BY Qty", data.Filter);
            Assert.Equal(5, data.RecordCap);
            Assert.Equal(LoadCollectionType.Next, data.LoadType);
            // The wire value 'Uncommitted' maps to ReadMode.DirtyRead.
            Assert.Equal(ReadMode.DirtyRead, data.ReadMode);
            Assert.Equal("<B/>", data.Bookmark);
            Assert.True(data.HasCustomLoadMethod);
            Assert.Equal("7", data.CustomLoadMethod.Parameters[0].Value);
            LoadCollectionRequestData nested = data.NestedRequests.Single();
            Assert.Equal(2, nested.LoadCap);
            Assert.Equal("OrderNum", nested.LinkBy.Single().ChildProperty);
            // A request built without RecordCap defaults to -1, unlike the 5 parsed above.
            Assert.Equal(-1, new LoadCollectionRequestData().RecordCap);

            // The response is built from the request, so it knows the property list. That lets the
            // indexer take a property name as well as an index.
            LoadCollectionResponseData response = new LoadCollectionResponseData(data);
            response.Items.Add(new IDOItem());
            // Gives the item one value slot per listed property. Slots never set stay null, as the
            // Note check below shows.
            response.Items[0].PropertyValues.SetCapacity(3);
            response[0, "Qty"].SetValue(2.5m);
            response.MoreItems = true;
            LoadCollectionResponseData back = (LoadCollectionResponseData)PayloadBase.FromXml(response.ToXml());
            // Index 1 is Qty in "OrderNum, Qty, Note". The decimal 2.5m comes back as the string
            // "2.5".
            Assert.Equal("2.5", back[0, 1].Value);
            Assert.True(back[0, "Note"].IsNull);
            Assert.True(back.MoreItems);
        }

        [Fact]
        public void UpdateCollectionRequest()
        {
            // CustomUpdate names three steps: STD, a custom method Check whose second argument is
            // MESSAGE, and REF.
            UpdateCollectionRequestData data = Payload<UpdateCollectionRequestData>(
                "<IDORequest RequestType='UpdateCollection'><UpdateCollectionRequestData IDOName='Orders' CustomUpdate='STD,Check(Qty, MESSAGE),REF' RefreshAfterUpdate='true' TxnScope='Item'>" +
                "<AdditionalAttributes><Attribute Name='RefreshOnly' Value='N'/></AdditionalAttributes><Items>" +
                "<IDOUpdateItem Action='Insert' ItemNumber='1'><Properties><IDOUpdateProperty Name='OrderNum' Modified='true' Value='10'/>" +
                "<IDOUpdateProperty Name='Note' Modified='true'><IDONull/></IDOUpdateProperty></Properties>" +
                "<NestedUpdates><UpdateCollectionRequestData IDOName='Lines'><LinkBy><PropertyPair ParentProperty='OrderNum' ChildProperty='OrderNum'/></LinkBy>" +
                "<Items><IDOUpdateItem Action='Insert'><Properties><IDOUpdateProperty Name='Line' Modified='true' Value='1'/></Properties></IDOUpdateItem></Items>" +
                "</UpdateCollectionRequestData></NestedUpdates></IDOUpdateItem>" +
                "<IDOUpdateItem Action='Update' ItemID='Orders;o,0A1B2C3D-0000-0000-0000-000000000001,2026-01-02 03:04:05.006' UseOptimisticLocking='true'/>" +
                "<IDOUpdateItem Action='Delete' ItemNumber='3'/></Items></UpdateCollectionRequestData></IDORequest>");
            Assert.Equal(new[] { UpdateAction.Insert, UpdateAction.Update, UpdateAction.Delete }, data.Items.Select(i => i.Action));
            // An IDONull child element, not an empty Value, is what makes a property null.
            Assert.True(data.Items[0].Properties["Note"].IsNull);
            Assert.Equal(10, data.Items[0].Properties["OrderNum"].GetValue<int>());
            Assert.True(data.ContainsNestedUpdateRequests());
            // The attribute was written as 'RefreshOnly' and is found by 'refreshonly', so the
            // lookup ignores case.
            Assert.Equal("N", data.GetAdditionalAttribute("refreshonly"));
            Assert.True(data.Items[1].UseOptimisticLocking);

            // Masks select the actions their passes save.
            Assert.Equal(UpdateAction.Insert | UpdateAction.Update, UpdateAction.Invalid);
            Assert.Equal(UpdateAction.Delete, UpdateAction.UpdateNestedCollectionOnly & UpdateAction.All);

            // STD becomes BaseTableUpdate, Check(...) becomes CustomSave and REF becomes Refresh.
            // MESSAGE is at zero-based position 1 in Check's arguments, hence
            // MessageParameterIndex 1.
            SaveOperationStep[] steps = data.UpdateSequence.Steps.ToArray();
            Assert.Equal(new[] { SaveOperation.BaseTableUpdate, SaveOperation.CustomSave, SaveOperation.Refresh }, steps.Select(s => s.Operation));
            Assert.Equal("Check", steps[1].Method.Name);
            Assert.Equal(1, steps[1].Method.MessageParameterIndex);
            Assert.True(data.ContainsStandardSave(UpdateAction.Update));
            // No CustomInsert is set here, and the insert sequence still yields BaseTableUpdate
            // then Refresh.
            Assert.Equal(new[] { SaveOperation.BaseTableUpdate, SaveOperation.Refresh }, data.InsertSequence.Steps.Select(s => s.Operation));
            // Steps separated by a space instead of a comma are rejected with MGException.
            Assert.Throws<Dorsatix.Core.Common.MGException>(() => new UpdateCollectionRequestData { CustomInsert = "STD REF" }.InsertSequence);

            // Only the Update item lacks an ItemNumber. The others hold 1 and 3, so the generated
            // number is 4, past the highest one present.
            data.Items.GenerateMissingItemNumbers();
            Assert.Equal(4, data.Items[1].ItemNumber);
            Assert.Same(data.Items[2], data.Items.FindByItemNumber(3));
            // Clone(false) leaves out nested updates, while the default Clone carries the one
            // nested request along.
            IDOUpdateItem shallow = data.Items[0].Clone(false);
            Assert.Empty(shallow.NestedUpdates);
            Assert.Single(data.Items[0].Clone().NestedUpdates);
        }

        [Fact]
        public void InvokeRequest()
        {
            // The three parameters are a plain value, a null given by IDONull, and a ByRef
            // parameter whose Value is the empty string.
            InvokeRequestData data = Payload<InvokeRequestData>(
                "<IDORequest RequestType='Invoke'><InvokeRequestData IDOName='Orders' MethodName='Calc'><Parameters>" +
                "<InvokeParameter Value='5'/><InvokeParameter><IDONull/></InvokeParameter><InvokeParameter ByRef='true' Value=''/>" +
                "</Parameters></InvokeRequestData></IDORequest>");
            Assert.Equal(3, data.Parameters.Count);
            Assert.True(data.Parameters[1].IsNull);
            // An empty Value attribute is an empty string, not null.
            Assert.False(data.Parameters[2].IsNull);
            Assert.True(data.Parameters[2].ByRef);
            // For a null parameter, GetValue returns the default passed in, here 9.
            Assert.Equal((byte)9, data.Parameters[1].GetValue<byte>(9));

            // The response copies the request's parameters, so index 2 exists to be set.
            InvokeResponseData response = new InvokeResponseData(data);
            response.Parameters[2].SetValue(new DateTime(2026, 1, 2));
            response.ReturnValue = "16";
            InvokeResponseData back = (InvokeResponseData)PayloadBase.FromXml(response.ToXml());
            // A DateTime output parameter is written as date, time and milliseconds in the pattern
            // yyyy-MM-dd HH:mm:ss.fff.
            Assert.Equal("2026-01-02 00:00:00.000", back.Parameters[2].Value);
            // A return value of "16" counts as the standard error return, and
            // HasIntegerReturnValue parses it to the int 16.
            Assert.True(back.IsReturnValueStdError());
            int code;
            Assert.True(back.HasIntegerReturnValue(out code));
            Assert.Equal(16, code);
        }

        [Fact]
        public void GetPropertyInfoAndGetIDONamesRequests()
        {
            GetPropertyInfoRequestData data = Payload<GetPropertyInfoRequestData>(
                "<IDORequest RequestType='GetPropertyInfo'><GetPropertyInfoRequestData IDOName='Orders' IncludeClassNotesFlag='true'/></IDORequest>");
            Assert.Equal("Orders", data.IDOName);
            Assert.True(data.IncludeClassNotesFlag);
            Assert.False(data.IncludeSuspendingInsertInfo);
            // A GetIDONames request carries no payload element, so GetRequestPayload gives null.
            Assert.Null(IDORequest.FromXml("<IDORequest RequestType='GetIDONames'/>").GetRequestPayload());

            GetIDONamesResponseData names = new GetIDONamesResponseData { IDONames = new[] { "A", "B" } };
            Assert.Equal(names.IDONames, ((GetIDONamesResponseData)PayloadBase.FromXml(names.ToXml())).IDONames);
        }

        [Fact]
        public void MalformedRequestsAreRefused()
        {
            // These four inputs must each raise FormatException: truncated XML, a wrong root
            // element, an unknown RequestType, and an unknown payload element.
            Assert.Throws<FormatException>(() => IDORequest.FromXml("<IDORequest RequestType='LoadCollection'"));
            Assert.Throws<FormatException>(() => IDORequest.FromXml("<Request RequestType='LoadCollection'/>"));
            Assert.Throws<FormatException>(() => IDORequest.FromXml("<IDORequest RequestType='Drop'/>"));
            Assert.Throws<FormatException>(() => IDORequest.FromXml("<IDORequest RequestType='Invoke'><Unknown/></IDORequest>"));
        }

        [Fact]
        public void ItemIDsFormatAndParse()
        {
            Guid row = Guid.NewGuid();
            DateTime date = new DateTime(2026, 5, 6, 7, 8, 9, 10);
            // An item ID holds the IDO name and, for each table alias, a row ID and a record date,
            // as in the 'Orders;o,…' text of the update test.
            UpdateItemID id = new UpdateItemID("Orders", "o", row, date);
            id.SetRowID("b", Guid.Empty);
            UpdateItemID back = UpdateItemID.Parse(id.ToString());
            Assert.True(back.IsValid);
            Assert.Equal(row, back.GetRowID("o"));
            Assert.Equal(date, back.GetRecordDate("o"));
            // Alias "b" was given a row ID but no record date, so its date reads back as
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, back.GetRecordDate("b"));
            Assert.Equal(row, UpdateItemID.ParseRowID(id.ToString(), "o"));
            Assert.Equal(Guid.Empty, UpdateItemID.ParseRowID(id.ToString(), "x"));
            // An empty string, a name with no alias part, and a row ID that is not a GUID all
            // parse to an invalid ID rather than throwing.
            Assert.False(UpdateItemID.Parse("").IsValid);
            Assert.False(UpdateItemID.Parse("Orders").IsValid);
            Assert.False(UpdateItemID.Parse("Orders;o,notaguid,").IsValid);
        }

        [Fact]
        public void LinkByCopiesParentValuesIntoEveryChildItem()
        {
            // The parent's OrderNum, 42, is the value to be pushed down.
            IDOUpdateItem parent = new IDOUpdateItem(UpdateAction.Insert, null, 1);
            parent.Properties.Add("OrderNum", 42);
            UpdateCollectionRequestData child = new UpdateCollectionRequestData("Lines");
            // The parent property OrderNum feeds the child property named Order.
            child.LinkBy = new[] { new PropertyPair("OrderNum", "Order") };
            child.Items.Add(new IDOUpdateItem(UpdateAction.Insert, null, 1));
            child.Items.Add(new IDOUpdateItem(UpdateAction.Update, null, 2));
            // The second child already has Order "1", added as unmodified.
            child.Items[1].Properties.Add("Order", "1", false);

            // Writes the parent value into every child item. It overwrites existing values and
            // marks them modified, so the update item also saves the link column.
            child.UpdateLinkByPropertiesFromParent(parent);
            // The int 42 is stored as the string "42".
            Assert.All(child.Items, i => Assert.Equal("42", i.Properties["Order"].Value));
            Assert.True(child.Items[1].Properties["Order"].Modified);
        }

        [Fact]
        public void PropertyListsAndPostQuerySpecsParse()
        {
            // Blank entries are dropped and the names trimmed. ToString joins them with ", ".
            PropertyList list = new PropertyList(" A, B ,,C ");
            Assert.Equal(new[] { "A", "B", "C" }, list.List);
            Assert.Equal("A, B, C", list.ToString());
            Assert.Equal(1, list.IndexOf("B"));

            // Within a spec, a quoted argument is a literal with '' standing for one quote, NULL
            // is a null argument, and a trailing BYREF marks an output argument. A method without
            // parentheses has no parameters.
            PostQueryMethodSequence seq = PostQueryMethodSequence.Parse("Price(Item, 'it''s', NULL, Total BYREF), Flag");
            Assert.Equal(new[] { "Price", "Flag" }, seq.Methods.Select(m => m.Name));
            IDOMethodParameter[] p = seq.Methods[0].Parameters.ToArray();
            Assert.Equal("Item", p[0].Value);
            Assert.True(p[1].IsLiteral);
            Assert.Equal("it's", p[1].Value);
            Assert.True(p[2].IsNull);
            Assert.True(p[3].ByRef);
            Assert.Empty(seq.Methods[1].Parameters);
            // Two argument names with no comma between them are a parse error.
            Assert.Throws<Dorsatix.Core.Common.MGException>(() => PostQueryMethodSequence.Parse("Price(Item Total)"));
            // A leading BYREF before a method name is dropped, leaving the single method Flag.
            Assert.Equal("Flag", PostQueryMethodSequence.Parse("BYREF Flag").Methods.Single().Name);

            // A text left open is a parse error, found at once.
            string open = "Price(Item, '" + new string('a', 40) + ")";
            // Both parsers run on a worker task with a five-second limit, so a parse that never
            // ends fails here through Wait returning false. A failed assertion inside the task
            // comes out of Wait as an AggregateException.
            Assert.True(System.Threading.Tasks.Task.Run(() =>
            {
                Assert.Throws<Dorsatix.Core.Common.MGException>(() => PostQueryMethodSequence.Parse(open));
                Assert.Throws<Dorsatix.Core.Common.MGException>(() => new SaveOperationSequence(open, false));
            }).Wait(5000));
        }
    }
}
