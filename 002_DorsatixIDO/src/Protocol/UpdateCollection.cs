/*
 * Models a batch save: a request carries items, and each item has an action, an item ID, a number,
 * its properties and optional nested child requests. The response mirrors the request with result
 * items. Every payload writes itself to XML in ToElement and reads itself back in FromElement, and
 * nested payloads go through PayloadBase.ParseElement. UpdateItemID packs, per table alias, the
 * row pointer and record date used for optimistic locking into one text value. The request's
 * custom save strings are parsed by SaveOperationSequence into ordered steps each time a sequence
 * is read. A nested request's link-by properties are filled from its parent item by
 * UpdateLinkByPropertiesFromParent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// One property of an update item; only modified properties are saved.
    /// </summary>
    public class IDOUpdateProperty
    {
        /// <summary>
        /// Starts as the IDONull text and never holds a C# null, because the Value setter maps null
        /// back to that same text.
        /// </summary>
        private string value = IDONull.Value.ToString();

        public IDOUpdateProperty(string name, object value, bool modified)
        {
            Name = name;
            // The constructor converts its object argument through SetValue into protocol text,
            // whereas assigning Value stores the string unchanged.
            SetValue(value);
            Modified = modified;
        }

        public string Name { get; private set; }

        public string Value
        {
            get { return value; }
            set { this.value = value ?? IDONull.Value.ToString(); }
        }

        public bool Modified { get; set; }

        /// <summary>
        /// GetNullableValue relies on this check, so it returns null exactly when the stored text
        /// is the IDONull text.
        /// </summary>
        public bool IsNull { get { return IDONull.IsNull(value); } }

        public void SetValue(object newValue)
        {
            value = ProtocolValue.FromObject(newValue);
        }

        public T GetValue<T>()
        {
            return ProtocolValue.ToValue<T>(value);
        }

        public object GetValue(Type type)
        {
            return ProtocolValue.ToObject(value, type);
        }

        public T? GetNullableValue<T>() where T : struct
        {
            return IsNull ? (T?)null : GetValue<T>();
        }
    }

    public class IDOUpdatePropertyList : IEnumerable<IDOUpdateProperty>
    {
        private readonly List<IDOUpdateProperty> properties = new List<IDOUpdateProperty>();

        public int Count { get { return properties.Count; } }

        public IDOUpdateProperty this[int index] { get { return properties[index]; } }

        /// <summary>
        /// Null when the item has no property of that name.
        /// </summary>
        public IDOUpdateProperty this[string name]
        {
            get
            {
                // The search is linear and matches names exactly and case-sensitively, so if a
                // name occurs twice, the first property wins.
                int i = IndexOf(name);
                return i < 0 ? null : properties[i];
            }
        }

        /// <summary>
        /// Adds a modified property.
        /// </summary>
        public void Add(string name, object value)
        {
            Add(name, value, true);
        }

        public void Add(string name, object value, bool modified)
        {
            // Duplicate names are not checked: adding a name twice keeps both entries, and the
            // string indexer then returns only the first.
            properties.Add(new IDOUpdateProperty(name, value, modified));
        }

        public void AddRange(IDOUpdatePropertyList list)
        {
            foreach (IDOUpdateProperty p in list)
                Add(p.Name, p.Value, p.Modified);
        }

        public int IndexOf(string name)
        {
            // Returns the index of the first exact match, or -1 when no property has that name.
            return properties.FindIndex(p => p.Name == name);
        }

        public PropertyList MakePropertyList()
        {
            PropertyList list = new PropertyList();
            // Every property is listed in order, whether it is modified or not.
            foreach (IDOUpdateProperty p in properties)
                list.Add(p.Name);
            return list;
        }

        public IEnumerator<IDOUpdateProperty> GetEnumerator() { return properties.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return properties.GetEnumerator(); }
    }

    /// <summary>
    /// The ID of a loaded item, kept for optimistic locking: the primary base table, and the
    /// RowPointer and RecordDate of the item's row in each table (by alias). Text form:
    /// table;alias,rowpointer,recorddate;...
    /// </summary>
    public class UpdateItemID
    {
        /// <summary>
        /// Never null, because the constructor maps null to empty. An empty table name makes the ID
        /// invalid.
        /// </summary>
        private readonly string tableName;
        /// <summary>
        /// Row IDs and record dates are keyed by alias independently, so an alias may have only one
        /// of the two.
        /// </summary>
        private readonly Dictionary<string, Guid> rowIDs = new Dictionary<string, Guid>();
        private readonly Dictionary<string, DateTime> recordDates = new Dictionary<string, DateTime>();

        public UpdateItemID(string tableName)
        {
            this.tableName = tableName ?? string.Empty;
        }

        public UpdateItemID(string tableName, string alias, Guid rowID, DateTime recordDate)
            : this(tableName)
        {
            SetRowID(alias, rowID);
            SetRecordDate(alias, recordDate);
        }

        public bool IsValid
        {
            // Parse returns an ID with an empty table on any malformed part, and this check
            // reports such an ID as invalid.
            get { return tableName.Length > 0 && (rowIDs.Count > 0 || recordDates.Count > 0); }
        }

        public void SetRowID(string alias, Guid rowID) { rowIDs[alias] = rowID; }
        public void SetRecordDate(string alias, DateTime recordDate) { recordDates[alias] = recordDate; }

        public Guid GetRowID(string alias)
        {
            Guid id;
            return rowIDs.TryGetValue(alias, out id) ? id : Guid.Empty;
        }

        public DateTime GetRecordDate(string alias)
        {
            DateTime date;
            return recordDates.TryGetValue(alias, out date) ? date : DateTime.MinValue;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(tableName);
            // The union lists each alias once. A value missing on one side writes an empty field:
            // a table T whose alias a has only a row ID gives "T;a,<rowid>,". Aliases come out in
            // dictionary order, which Parse does not depend on.
            foreach (string alias in rowIDs.Keys.Union(recordDates.Keys))
                sb.AppendFormat(";{0},{1},{2}", alias,
                    rowIDs.ContainsKey(alias) ? MGType.ToInternal(rowIDs[alias]) : string.Empty,
                    recordDates.ContainsKey(alias) ? MGType.ToInternal(recordDates[alias]) : string.Empty);
            return sb.ToString();
        }

        /// <summary>
        /// Text that is not an item ID gives an invalid one.
        /// </summary>
        public static UpdateItemID Parse(string itemID)
        {
            // Split always yields at least one part, so parts[0] is the table name. Null or empty
            // text gives an empty table, and text without semicolons gives a table with no
            // aliases; both are invalid.
            string[] parts = (itemID ?? string.Empty).Split(';');
            UpdateItemID id = new UpdateItemID(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                string[] fields = parts[i].Split(',');
                object value;
                // A part without exactly three fields, or with a GUID or date that does not parse,
                // discards everything parsed so far. Empty fields are skipped, matching the empty
                // fields ToString writes.
                if (fields.Length != 3)
                    return new UpdateItemID(string.Empty);
                if (fields[1].Length > 0)
                {
                    if (!TextUtil.ParseNormalizedString(fields[1], typeof(Guid), out value))
                        return new UpdateItemID(string.Empty);
                    id.SetRowID(fields[0], (Guid)value);
                }
                if (fields[2].Length > 0)
                {
                    if (!TextUtil.ParseNormalizedString(fields[2], typeof(DateTime), out value))
                        return new UpdateItemID(string.Empty);
                    id.SetRecordDate(fields[0], (DateTime)value);
                }
            }
            return id;
        }

        public static Guid ParseRowID(string itemID, string alias)
        {
            // Returns Guid.Empty both for malformed text and for an alias the ID does not contain.
            return Parse(itemID).GetRowID(alias);
        }
    }

    public class IDOUpdateItem : IIDOItemPropertyAccessor, ISupportsTransientAttributes
    {
        private readonly IDOUpdatePropertyList properties = new IDOUpdatePropertyList();
        /// <summary>
        /// Typed as PayloadBase so the same list can hold child requests or child responses.
        /// </summary>
        private readonly List<PayloadBase> nestedUpdates = new List<PayloadBase>();
        private readonly Dictionary<string, string> transientAttributes = new Dictionary<string, string>();

        public IDOUpdateItem()
        {
        }

        public IDOUpdateItem(UpdateAction action, string itemID, int itemNumber)
        {
            Action = action;
            ItemID = itemID;
            ItemNumber = itemNumber;
        }

        public UpdateAction Action { get; set; }
        public string ItemID { get; set; }
        public int ItemNumber { get; set; }

        /// <summary>
        /// Locks by the item ID (RowPointer and RecordDate) instead of by the keys.
        /// </summary>
        public bool UseOptimisticLocking { get; set; }

        /// <summary>
        /// Marks the update that only sets the suspend flag of an item whose change is suspended.
        /// </summary>
        public bool IsSuspendFlagUpdateItem { get; set; }

        public IDOUpdatePropertyList Properties { get { return properties; } }

        /// <summary>
        /// Child collections: update requests in a request item, update responses in a response item.
        /// </summary>
        public IList<PayloadBase> NestedUpdates { get { return nestedUpdates; } }

        public IDictionary<string, string> TransientAttributes { get { return transientAttributes; } }

        public void AddNestedUpdate(UpdateCollectionResponseData nested)
        {
            nestedUpdates.Add(nested);
        }

        public string GetPropertyValue(string propertyName)
        {
            IDOUpdateProperty p = properties[propertyName];
            // A missing property reads as the IDONull text rather than null, so callers such as
            // UpdateLinkByPropertiesFromParent always get a string.
            return p == null ? IDONull.Value.ToString() : p.Value;
        }

        public IDOUpdateItem Clone()
        {
            return Clone(true);
        }

        /// <summary>
        /// A copy of the item; its nested updates are copied only when deep.
        /// </summary>
        public IDOUpdateItem Clone(bool deep)
        {
            IDOUpdateItem copy = new IDOUpdateItem(Action, ItemID, ItemNumber);
            copy.UseOptimisticLocking = UseOptimisticLocking;
            copy.IsSuspendFlagUpdateItem = IsSuspendFlagUpdateItem;
            // Properties are copied into new objects, and transient attributes into a new
            // dictionary.
            copy.properties.AddRange(properties);
            foreach (KeyValuePair<string, string> a in transientAttributes)
                copy.transientAttributes[a.Key] = a.Value;
            if (deep)
                copy.nestedUpdates.AddRange(nestedUpdates);
            return copy;
        }

        internal XElement ToElement()
        {
            // Action is written as text and read back by Xml.Enum, which falls back to Update when
            // the attribute is missing.
            XElement e = new XElement("IDOUpdateItem", new XAttribute("Action", Action));
            Xml.Set(e, "ItemID", ItemID);
            Xml.Set(e, "ItemNumber", ItemNumber);
            // Written only when true, and a missing attribute reads as false.
            // IsSuspendFlagUpdateItem is not written, so a parsed item has it false.
            if (UseOptimisticLocking)
                Xml.Set(e, "UseOptimisticLocking", true);
            e.Add(new XElement("Properties", properties.Select(p =>
            {
                XElement pe = new XElement("IDOUpdateProperty", new XAttribute("Name", p.Name));
                // Like UseOptimisticLocking, Modified is written only when true and read as false
                // when absent.
                if (p.Modified)
                    pe.SetAttributeValue("Modified", "true");
                return ProtocolValue.Write(pe, p.Value);
            })));
            if (transientAttributes.Count > 0)
                e.Add(new XElement("TransientAttributes", transientAttributes.Select(a => new XElement("Attribute", new XAttribute("Name", a.Key), new XAttribute("Value", a.Value)))));
            if (nestedUpdates.Count > 0)
                e.Add(new XElement("NestedUpdates", nestedUpdates.Select(n => n.ToElement())));
            return e;
        }

        internal static IDOUpdateItem FromElement(XElement e)
        {
            // A missing ItemNumber reads as 0, which GenerateMissingItemNumbers treats as
            // unnumbered.
            IDOUpdateItem item = new IDOUpdateItem(Xml.Enum(e, "Action", UpdateAction.Update), Xml.Text(e, "ItemID", null), (int?)e.Attribute("ItemNumber") ?? 0);
            item.UseOptimisticLocking = (bool?)e.Attribute("UseOptimisticLocking") ?? false;
            XElement props = e.Element("Properties");
            if (props != null)
                foreach (XElement p in props.Elements("IDOUpdateProperty"))
                {
                    // The property is added with a null value first, and the read text is then
                    // assigned to Value. This stores the text as it was written, instead of
                    // running it through the conversion in SetValue.
                    item.properties.Add((string)p.Attribute("Name"), null, (bool?)p.Attribute("Modified") ?? false);
                    item.properties[item.properties.Count - 1].Value = ProtocolValue.Read(p);
                }
            XElement attrs = e.Element("TransientAttributes");
            if (attrs != null)
                foreach (XElement a in attrs.Elements("Attribute"))
                    item.transientAttributes[(string)a.Attribute("Name")] = (string)a.Attribute("Value");
            XElement nested = e.Element("NestedUpdates");
            if (nested != null)
                item.nestedUpdates.AddRange(nested.Elements().Select(PayloadBase.ParseElement));
            return item;
        }
    }

    public class IDOUpdateItemList : List<IDOUpdateItem>
    {
        /// <summary>
        /// Null when no item has that number.
        /// </summary>
        public IDOUpdateItem FindByItemNumber(int itemNumber)
        {
            return Find(i => i.ItemNumber == itemNumber);
        }

        /// <summary>
        /// Numbers the items that have none (0) after the highest number in use.
        /// </summary>
        public void GenerateMissingItemNumbers()
        {
            // Negative and zero numbers are renumbered as well. The Math.Max keeps the start above
            // 0. For example, items numbered 3, 0, -2, 0 start at 4 and become 3, 4, 5, 6. An
            // empty list starts at 1, but has nothing to number.
            int next = Count == 0 ? 1 : Math.Max(0, this.Max(i => i.ItemNumber)) + 1;
            foreach (IDOUpdateItem item in this)
                if (item.ItemNumber <= 0)
                    item.ItemNumber = next++;
        }
    }

    public enum SaveOperation
    {
        BaseTableUpdate,
        CustomSave,
        Refresh,
    }

    public class SaveOperationStep
    {
        public SaveOperationStep(SaveOperation operation, IDOMethod method)
        {
            Operation = operation;
            Method = method;
        }

        public SaveOperation Operation { get; private set; }

        /// <summary>
        /// The method a CustomSave step calls.
        /// </summary>
        public IDOMethod Method { get; private set; }
    }

    /// <summary>
    /// The steps that save an item for one action, from a custom save specification: a comma
    /// list of STD (the standard save of the base tables), REF (refresh the item from the
    /// database) and method calls Name(arguments), which save through an IDO method. An empty
    /// specification is STD, with REF when the request asks for refreshed items.
    /// </summary>
    public class SaveOperationSequence : IDOMethodParserBase
    {
        /// <summary>
        /// Steps are kept in the order the specification lists them.
        /// </summary>
        private readonly List<SaveOperationStep> steps = new List<SaveOperationStep>();
        private readonly string spec;

        public SaveOperationSequence(string spec, bool refresh)
        {
            this.spec = spec ?? string.Empty;
            // A whitespace-only specification counts as empty. Only this default path adds a
            // Refresh for the refresh flag; a non-empty specification gets REF only where it
            // writes one.
            if (this.spec.Trim().Length == 0)
            {
                steps.Add(new SaveOperationStep(SaveOperation.BaseTableUpdate, null));
                if (refresh)
                    steps.Add(new SaveOperationStep(SaveOperation.Refresh, null));
                return;
            }

            // Tokens are matched one at a time with the base class's regex, skipping whitespace
            // between them.
            Match match = SkipWhiteSpace(MethodSpecRegex.Match(this.spec));
            while (match.Success)
            {
                if (!match.Groups["identifier"].Success)
                    OnParseError(match);
                // STD and REF are matched without regard to case. Any other identifier is taken as
                // a method call, and ParseMethodSpec consumes its arguments and returns the call's
                // last match.
                if (TextUtil.CompareNoCaseInv(match.Value, "STD") == 0)
                {
                    steps.Add(new SaveOperationStep(SaveOperation.BaseTableUpdate, null));
                    match = match.NextMatch();
                }
                else if (TextUtil.CompareNoCaseInv(match.Value, "REF") == 0)
                {
                    steps.Add(new SaveOperationStep(SaveOperation.Refresh, null));
                    match = match.NextMatch();
                }
                else
                {
                    IDOMethod method = new IDOMethod();
                    match = ParseMethodSpec(match, method).NextMatch();
                    steps.Add(new SaveOperationStep(SaveOperation.CustomSave, method));
                }
                match = SkipWhiteSpace(match);
                // After each step, only a comma or the end of the text may follow. For example,
                // "REF, STD" gives Refresh and then BaseTableUpdate, in that order.
                if (match.Success)
                {
                    if (match.Value != ",")
                        OnParseError(match);
                    match = SkipWhiteSpace(match.NextMatch());
                }
            }
        }

        public IEnumerable<SaveOperationStep> Steps { get { return steps; } }

        protected override void OnParseError(Match match)
        {
            // The reported position is the index of the offending token, or the length of the
            // specification when the error is at the end of the text.
            MGException.Throw("Invalid custom save specification at or near position {0}: {1}", match.Success ? match.Index.ToString(CultureInfo.InvariantCulture) : spec.Length.ToString(CultureInfo.InvariantCulture), spec);
        }
    }

    public class UpdateCollectionRequestData : PayloadBase
    {
        private readonly IDOUpdateItemList items = new IDOUpdateItemList();
        /// <summary>
        /// Attribute names are compared case-insensitively, both in lookups and when one name is
        /// stored over another.
        /// </summary>
        private readonly Dictionary<string, string> additionalAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UpdateCollectionRequestData()
        {
            // These are set to empty strings rather than null, so a fresh request gets the default
            // save sequences.
            CustomInsert = CustomUpdate = CustomDelete = CollectionID = string.Empty;
        }

        public UpdateCollectionRequestData(string idoName)
            : this()
        {
            IDOName = idoName;
        }

        public string IDOName { get; set; }

        /// <summary>
        /// Identifies a nested collection in error paths such as "3.Orders.2"; may be empty.
        /// </summary>
        public string CollectionID { get; set; }

        public IDOUpdateItemList Items { get { return items; } }

        /// <summary>
        /// Custom save specifications per action; see SaveOperationSequence.
        /// </summary>
        public string CustomInsert { get; set; }
        public string CustomUpdate { get; set; }
        public string CustomDelete { get; set; }

        /// <summary>
        /// Saved items are read back and returned as saved.
        /// </summary>
        public bool RefreshAfterUpdate { get; set; }

        public TxnScope TxnScope { get; set; }

        /// <summary>
        /// For a nested request, the properties that link each child item to its parent item.
        /// </summary>
        public IEnumerable<PropertyPair> LinkBy { get; set; }

        public IDictionary<string, string> AdditionalAttributes { get { return additionalAttributes; } }

        /// <summary>
        /// Each access parses the specification anew, so an invalid specification is reported only
        /// when a sequence is read, not when the string is set. The delete sequence never adds a
        /// refresh.
        /// </summary>
        public SaveOperationSequence InsertSequence { get { return new SaveOperationSequence(CustomInsert, RefreshAfterUpdate); } }
        public SaveOperationSequence UpdateSequence { get { return new SaveOperationSequence(CustomUpdate, RefreshAfterUpdate); } }
        public SaveOperationSequence DeleteSequence { get { return new SaveOperationSequence(CustomDelete, false); } }

        /// <summary>
        /// Null when the request has no such attribute.
        /// </summary>
        public string GetAdditionalAttribute(string name)
        {
            string value;
            return additionalAttributes.TryGetValue(name, out value) ? value : null;
        }

        public bool ContainsNestedUpdateRequests()
        {
            return items.Any(i => i.NestedUpdates.Count > 0);
        }

        /// <summary>
        /// Whether the save sequence of the action includes the standard save.
        /// </summary>
        public bool ContainsStandardSave(UpdateAction action)
        {
            // Any action other than Insert or Update uses the delete sequence.
            SaveOperationSequence sequence = action == UpdateAction.Insert ? InsertSequence : action == UpdateAction.Update ? UpdateSequence : DeleteSequence;
            return sequence.Steps.Any(s => s.Operation == SaveOperation.BaseTableUpdate);
        }

        /// <summary>
        /// Copies the request's settings but not its items.
        /// </summary>
        public void InitFrom(UpdateCollectionRequestData other)
        {
            IDOName = other.IDOName;
            CollectionID = other.CollectionID;
            CustomInsert = other.CustomInsert;
            CustomUpdate = other.CustomUpdate;
            CustomDelete = other.CustomDelete;
            RefreshAfterUpdate = other.RefreshAfterUpdate;
            TxnScope = other.TxnScope;
            // LinkBy is shared with the other request, not copied. Additional attributes are
            // merged in, so names that the other request lacks keep their current values.
            LinkBy = other.LinkBy;
            foreach (KeyValuePair<string, string> a in other.additionalAttributes)
                additionalAttributes[a.Key] = a.Value;
        }

        /// <summary>
        /// Sets each link-by child property of every item to the parent's value.
        /// </summary>
        public void UpdateLinkByPropertiesFromParent(IIDOItemPropertyAccessor parent)
        {
            if (LinkBy == null)
                return;
            foreach (PropertyPair pair in LinkBy)
            {
                // Read once per pair and applied to every item; an IDOUpdateItem parent returns
                // the IDONull text for a missing property.
                string value = parent.GetPropertyValue(pair.ParentProperty);
                foreach (IDOUpdateItem item in items)
                {
                    IDOUpdateProperty p = item.Properties[pair.ChildProperty];
                    // A missing child property is added as modified. An existing one is
                    // overwritten and marked modified so that the save includes it.
                    if (p == null)
                        item.Properties.Add(pair.ChildProperty, value);
                    else
                    {
                        p.Value = value;
                        p.Modified = true;
                    }
                }
            }
        }

        internal override XElement ToElement()
        {
            XElement e = new XElement("UpdateCollectionRequestData");
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "CollectionID", CollectionID);
            Xml.Set(e, "CustomInsert", CustomInsert);
            Xml.Set(e, "CustomUpdate", CustomUpdate);
            Xml.Set(e, "CustomDelete", CustomDelete);
            Xml.Set(e, "RefreshAfterUpdate", RefreshAfterUpdate);
            Xml.Set(e, "TxnScope", TxnScope);
            e.Add(PropertyPair.WriteList(LinkBy));
            if (additionalAttributes.Count > 0)
                e.Add(new XElement("AdditionalAttributes", additionalAttributes.Select(a => new XElement("Attribute", new XAttribute("Name", a.Key), new XAttribute("Value", a.Value)))));
            e.Add(new XElement("Items", items.Select(i => i.ToElement())));
            return e;
        }

        internal static UpdateCollectionRequestData FromElement(XElement e)
        {
            // Absent settings fall back to the same empty strings the constructor uses, so a
            // parsed request behaves like one built in code.
            UpdateCollectionRequestData r = new UpdateCollectionRequestData(Xml.Text(e, "IDOName", null));
            r.CollectionID = Xml.Text(e, "CollectionID", string.Empty);
            r.CustomInsert = Xml.Text(e, "CustomInsert", string.Empty);
            r.CustomUpdate = Xml.Text(e, "CustomUpdate", string.Empty);
            r.CustomDelete = Xml.Text(e, "CustomDelete", string.Empty);
            r.RefreshAfterUpdate = (bool?)e.Attribute("RefreshAfterUpdate") ?? false;
            r.TxnScope = Xml.Enum(e, "TxnScope", TxnScope.None);
            r.LinkBy = PropertyPair.ReadList(e);
            XElement attrs = e.Element("AdditionalAttributes");
            if (attrs != null)
                foreach (XElement a in attrs.Elements("Attribute"))
                    r.additionalAttributes[(string)a.Attribute("Name")] = (string)a.Attribute("Value");
            XElement items = e.Element("Items");
            // Items is optional here, and a request without it parses with no items.
            if (items != null)
                r.items.AddRange(items.Elements("IDOUpdateItem").Select(IDOUpdateItem.FromElement));
            return r;
        }
    }

    public class UpdateCollectionResponseData : PayloadBase
    {
        private readonly IDOUpdateItemList items = new IDOUpdateItemList();

        public UpdateCollectionResponseData(UpdateCollectionRequestData request)
        {
            // Only the identity of the request is taken; its items and save settings are not
            // copied.
            IDOName = request.IDOName;
            CollectionID = request.CollectionID;
        }

        public string IDOName { get; private set; }
        public string CollectionID { get; private set; }
        public IDOUpdateItemList Items { get { return items; } }

        /// <summary>
        /// Appends the items of another response.
        /// </summary>
        public void Merge(UpdateCollectionResponseData other)
        {
            // The other response's items are added as the same instances, and its IDOName and
            // CollectionID are not compared.
            items.AddRange(other.items);
        }

        internal override XElement ToElement()
        {
            XElement e = new XElement("UpdateCollectionResponseData");
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "CollectionID", CollectionID);
            e.Add(new XElement("Items", items.Select(i => i.ToElement())));
            return e;
        }

        internal static UpdateCollectionResponseData FromElement(XElement e)
        {
            // A request is built only to pass the IDO name to the constructor.
            UpdateCollectionResponseData r = new UpdateCollectionResponseData(new UpdateCollectionRequestData(Xml.Text(e, "IDOName", null)));
            r.CollectionID = Xml.Text(e, "CollectionID", string.Empty);
            // Unlike the request parser, this expects the Items element, which ToElement always
            // writes.
            r.items.AddRange(e.Element("Items").Elements("IDOUpdateItem").Select(IDOUpdateItem.FromElement));
            return r;
        }
    }
}
