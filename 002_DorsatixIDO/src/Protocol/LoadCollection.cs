/*
 * Defines the payloads of a collection load: the request, with nested requests for child
 * collections, and the response, whose rows can hold nested responses in turn. Each class writes
 * itself with ToElement and reads itself back with FromElement. Both recurse through the nested
 * lists, so a whole tree of requests or results travels as one element. Attributes left out on the
 * wire take the defaults given in FromElement. For Filter, OrderBy and RecordCap these match the
 * values the request constructor sets. A response takes its IDO name and a PropertyList built from
 * its request's list, and its rows' values are addressed by position in that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Protocol
{
    /// <summary>
    /// The custom load method of a request: a method that returns the rows instead of the
    /// standard query.
    /// </summary>
    public class CustomLoadMethod
    {
        public CustomLoadMethod(string name)
        {
            Name = name;
            // The parameter list starts empty, so Parameters is not null after construction.
            Parameters = new InvokeParameterList();
        }

        public string Name { get; set; }
        public InvokeParameterList Parameters { get; set; }
    }

    public class LoadCollectionRequestData : PayloadBase
    {
        /// <summary>
        /// The setter turns null into "", so Filter is never null and is always written.
        /// </summary>
        private string filter = string.Empty;
        private readonly List<LoadCollectionRequestData> nestedRequests = new List<LoadCollectionRequestData>();

        public LoadCollectionRequestData()
        {
            PropertyList = new PropertyList();
            OrderBy = string.Empty;
            // -1 asks for the default cap.
            RecordCap = -1;
        }

        public LoadCollectionRequestData(string idoName, string propertyList, string filter, string orderBy, int recordCap)
            : this()
        {
            IDOName = idoName;
            PropertyList = new PropertyList(propertyList);
            Filter = filter;
            OrderBy = orderBy;
            RecordCap = recordCap;
        }

        public string IDOName { get; set; }
        public PropertyList PropertyList { get; set; }

        /// <summary>
        /// In property names; may end in an ORDER BY clause.
        /// </summary>
        public string Filter
        {
            get { return filter; }
            set { filter = value ?? string.Empty; }
        }

        public string OrderBy { get; set; }

        /// <summary>
        /// 0 returns every row, -1 the default cap of 200, any other value that many rows.
        /// </summary>
        public int RecordCap { get; set; }

        public bool Distinct { get; set; }
        public LoadCollectionType LoadType { get; set; }
        public ReadMode ReadMode { get; set; }
        public bool EnableBookmark { get; set; }
        public string Bookmark { get; set; }
        public string PostQueryCommand { get; set; }
        public CustomLoadMethod CustomLoadMethod { get; set; }

        public bool HasCustomLoadMethod
        {
            // A custom method with a null or empty name counts as none.
            get { return CustomLoadMethod != null && !string.IsNullOrEmpty(CustomLoadMethod.Name); }
        }

        /// <summary>
        /// For a nested request, the properties that link each child row to its parent row; null
        /// otherwise.
        /// </summary>
        public IEnumerable<PropertyPair> LinkBy { get; set; }

        /// <summary>
        /// For a nested request, the number of parent rows whose children are loaded; 0 for all.
        /// </summary>
        public int LoadCap { get; set; }

        public IEnumerable<LoadCollectionRequestData> NestedRequests
        {
            get { return nestedRequests; }
        }

        public void AddNestedRequest(LoadCollectionRequestData request)
        {
            // Nothing is checked here: nulls and duplicates are added as given.
            nestedRequests.Add(request);
        }

        /// <summary>
        /// True once SuppressFrameworkEvents has been called.
        /// </summary>
        public bool FrameworkEventsSuppressed { get; private set; }

        /// <summary>
        /// Loading this request fires no framework (event system) load events.
        /// </summary>
        public void SuppressFrameworkEvents()
        {
            // The flag can only be set, never cleared. ToElement does not write it, so a request
            // rebuilt by FromElement starts with it false.
            FrameworkEventsSuppressed = true;
        }

        internal override XElement ToElement()
        {
            XElement e = new XElement("LoadCollectionRequestData");
            Xml.Set(e, "IDOName", IDOName);
            // Written as text that the PropertyList(string) constructor parses again in
            // FromElement.
            Xml.Set(e, "PropertyList", PropertyList.ToString());
            Xml.Set(e, "Filter", Filter);
            Xml.Set(e, "OrderBy", OrderBy);
            // Ints, bools and enums are never null, so these attributes are always written; bools
            // go out as "true" or "false".
            Xml.Set(e, "RecordCap", RecordCap);
            Xml.Set(e, "Distinct", Distinct);
            // Aliased names such as PrevRows and Previous share one value, so whichever name is
            // written parses back to the same value through Xml.Enum.
            Xml.Set(e, "LoadType", LoadType);
            Xml.Set(e, "ReadMode", ReadMode);
            Xml.Set(e, "EnableBookmark", EnableBookmark);
            Xml.Set(e, "Bookmark", Bookmark);
            Xml.Set(e, "PostQueryCommand", PostQueryCommand);
            Xml.Set(e, "LoadCap", LoadCap);
            if (CustomLoadMethod != null)
                e.Add(new XElement("CustomLoadMethod", new XAttribute("Name", CustomLoadMethod.Name), CustomLoadMethod.Parameters.ToElement()));
            e.Add(PropertyPair.WriteList(LinkBy));
            // The element is written only when there are nested requests; FromElement treats its
            // absence as none.
            if (nestedRequests.Count > 0)
                e.Add(new XElement("NestedRequests", nestedRequests.Select(r => r.ToElement())));
            return e;
        }

        internal static LoadCollectionRequestData FromElement(XElement e)
        {
            LoadCollectionRequestData r = new LoadCollectionRequestData();
            r.IDOName = Xml.Text(e, "IDOName", null);
            r.PropertyList = new PropertyList(Xml.Text(e, "PropertyList", string.Empty));
            r.Filter = Xml.Text(e, "Filter", string.Empty);
            r.OrderBy = Xml.Text(e, "OrderBy", string.Empty);
            // The nullable cast gives null for a missing attribute, so -1 applies; text that is
            // not an integer makes the cast throw FormatException.
            r.RecordCap = (int?)e.Attribute("RecordCap") ?? -1;
            // The bool? cast accepts "true", "false", "1" and "0"; a missing attribute gives
            // false.
            r.Distinct = (bool?)e.Attribute("Distinct") ?? false;
            r.LoadType = Xml.Enum(e, "LoadType", LoadCollectionType.First);
            r.ReadMode = Xml.Enum(e, "ReadMode", ReadMode.Default);
            r.EnableBookmark = (bool?)e.Attribute("EnableBookmark") ?? false;
            r.Bookmark = Xml.Text(e, "Bookmark", null);
            r.PostQueryCommand = Xml.Text(e, "PostQueryCommand", null);
            r.LoadCap = (int?)e.Attribute("LoadCap") ?? 0;
            XElement custom = e.Element("CustomLoadMethod");
            if (custom != null)
            {
                // A missing Name attribute leaves Name null, and HasCustomLoadMethod then reports
                // no custom method.
                r.CustomLoadMethod = new CustomLoadMethod((string)custom.Attribute("Name"));
                r.CustomLoadMethod.Parameters = InvokeParameterList.FromElement(custom.Element("Parameters"));
            }
            r.LinkBy = PropertyPair.ReadList(e);
            XElement nested = e.Element("NestedRequests");
            if (nested != null)
                r.nestedRequests.AddRange(nested.Elements("LoadCollectionRequestData").Select(FromElement));
            return r;
        }
    }

    /// <summary>
    /// One returned row.
    /// </summary>
    public class IDOItem
    {
        private readonly IDOPropertyValueList propertyValues = new IDOPropertyValueList();
        private readonly List<LoadCollectionResponseData> nestedResponses = new List<LoadCollectionResponseData>();

        public string ItemID { get; set; }

        public IDOPropertyValueList PropertyValues { get { return propertyValues; } }

        /// <summary>
        /// Exposed as IList, so callers can also add to it directly without going through
        /// AddNestedResponse.
        /// </summary>
        public IList<LoadCollectionResponseData> NestedResponses { get { return nestedResponses; } }

        public void AddNestedResponse(LoadCollectionResponseData nested)
        {
            nestedResponses.Add(nested);
        }

        /// <summary>
        /// Reads this row's values by property name, the names being those of the given list.
        /// </summary>
        public IIDOItemPropertyAccessor CreatePropertyAccessor(PropertyList propertyList)
        {
            // The accessor keeps the list it is given, not the response's, so the row's values
            // must be in that list's order.
            return new PropertyAccessor(this, propertyList);
        }

        private sealed class PropertyAccessor : IIDOItemPropertyAccessor
        {
            private readonly IDOItem item;
            private readonly PropertyList propertyList;

            public PropertyAccessor(IDOItem item, PropertyList propertyList)
            {
                this.item = item;
                this.propertyList = propertyList;
            }

            public string GetPropertyValue(string propertyName)
            {
                // Example: with a list of A, B and C, the name B gives index 1, which reads
                // PropertyValues[1].
                int i = propertyList.IndexOf(propertyName);
                if (i < 0)
                    MGException.Throw("Property {0} is not in the parent item.", propertyName);
                return item.PropertyValues[i].Value;
            }
        }

        internal XElement ToElement()
        {
            XElement e = new XElement("IDOItem");
            Xml.Set(e, "ItemID", ItemID);
            // Each value gets its own IDOPropertyValue element, written in list order, and
            // FromElement reads them back in that same order.
            e.Add(new XElement("PropertyValues", propertyValues.Select(v => ProtocolValue.Write(new XElement("IDOPropertyValue"), v.Value))));
            if (nestedResponses.Count > 0)
                e.Add(new XElement("NestedResponses", nestedResponses.Select(r => r.ToElement())));
            return e;
        }

        internal static IDOItem FromElement(XElement e)
        {
            IDOItem item = new IDOItem();
            item.ItemID = Xml.Text(e, "ItemID", null);
            // The PropertyValues element must be present: without it Element returns null and the
            // loop throws NullReferenceException.
            foreach (XElement v in e.Element("PropertyValues").Elements("IDOPropertyValue"))
                item.propertyValues.Add(new IDOPropertyValue { Value = ProtocolValue.Read(v) });
            XElement nested = e.Element("NestedResponses");
            if (nested != null)
                item.nestedResponses.AddRange(nested.Elements("LoadCollectionResponseData").Select(LoadCollectionResponseData.FromElement));
            return item;
        }
    }

    public class LoadCollectionResponseData : PayloadBase
    {
        private readonly List<IDOItem> items = new List<IDOItem>();

        public LoadCollectionResponseData(LoadCollectionRequestData request)
        {
            // Only the name and property list come from the request; Items starts empty, Bookmark
            // is null and MoreItems is false.
            IDOName = request.IDOName;
            PropertyList = new PropertyList(request.PropertyList);
        }

        /// <summary>
        /// Used by FromElement, which sets every member from the element.
        /// </summary>
        private LoadCollectionResponseData()
        {
        }

        public string IDOName { get; private set; }
        public PropertyList PropertyList { get; private set; }
        public List<IDOItem> Items { get { return items; } }
        public string Bookmark { get; set; }
        public bool MoreItems { get; set; }

        /// <summary>
        /// The row filter of the user's IDO filters that the load applied.
        /// </summary>
        public string FilterIDO { get; set; }

        public IDOPropertyValue this[int row, int propertyIndex]
        {
            // The row comes first, then the position in PropertyList; either out of range makes
            // the list indexer throw ArgumentOutOfRangeException.
            get { return items[row].PropertyValues[propertyIndex]; }
        }

        public IDOPropertyValue this[int row, string propertyName]
        {
            // The name is resolved through the response's own PropertyList. Example: for a list of
            // Item and Qty, the name Qty gives index 1, which reads items[row].PropertyValues[1].
            get { return items[row].PropertyValues[PropertyList.IndexOf(propertyName)]; }
        }

        internal override XElement ToElement()
        {
            XElement e = new XElement("LoadCollectionResponseData");
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "PropertyList", PropertyList.ToString());
            Xml.Set(e, "Bookmark", Bookmark);
            Xml.Set(e, "MoreItems", MoreItems);
            Xml.Set(e, "FilterIDO", FilterIDO);
            // An Items element is always written, even with no rows, because FromElement requires
            // it.
            e.Add(new XElement("Items", items.Select(i => i.ToElement())));
            return e;
        }

        internal static LoadCollectionResponseData FromElement(XElement e)
        {
            LoadCollectionResponseData r = new LoadCollectionResponseData();
            r.IDOName = Xml.Text(e, "IDOName", null);
            r.PropertyList = new PropertyList(Xml.Text(e, "PropertyList", string.Empty));
            r.Bookmark = Xml.Text(e, "Bookmark", null);
            r.MoreItems = (bool?)e.Attribute("MoreItems") ?? false;
            r.FilterIDO = Xml.Text(e, "FilterIDO", null);
            // The Items element must be present: without it Element returns null and this line
            // throws NullReferenceException.
            r.items.AddRange(e.Element("Items").Elements("IDOItem").Select(IDOItem.FromElement));
            return r;
        }
    }
}
