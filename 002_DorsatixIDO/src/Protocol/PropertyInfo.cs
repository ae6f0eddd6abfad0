/*
 * Defines the XML payloads for listing IDO names and for asking for and returning the property
 * metadata of one IDO. Each class writes itself to an XElement in ToElement and rebuilds itself in
 * the static FromElement, so the two methods must agree on every element and attribute name. When
 * a response is parsed, it also copies its primary base table and alias onto its property list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Dorsatix.IDO.Metadata;

namespace Dorsatix.IDO.Protocol
{
    public class GetIDONamesResponseData : PayloadBase
    {
        public string[] IDONames { get; set; }

        internal override XElement ToElement()
        {
            // A null IDONames writes an empty element, which FromElement reads back as an empty
            // array rather than null.
            return new XElement("GetIDONamesResponseData", (IDONames ?? new string[0]).Select(n => new XElement("IDOName", new XAttribute("Name", n))));
        }

        internal static GetIDONamesResponseData FromElement(XElement e)
        {
            // An IDOName element without a Name attribute gives a null entry, because casting a
            // missing XAttribute to string yields null.
            return new GetIDONamesResponseData { IDONames = e.Elements("IDOName").Select(n => (string)n.Attribute("Name")).ToArray() };
        }
    }

    public class GetPropertyInfoRequestData : PayloadBase
    {
        public string IDOName { get; set; }
        public bool IncludeClassNotesFlag { get; set; }
        public bool IncludeSuspendingInsertInfo { get; set; }

        internal override XElement ToElement()
        {
            XElement e = new XElement("GetPropertyInfoRequestData");
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "IncludeClassNotesFlag", IncludeClassNotesFlag);
            Xml.Set(e, "IncludeSuspendingInsertInfo", IncludeSuspendingInsertInfo);
            return e;
        }

        internal static GetPropertyInfoRequestData FromElement(XElement e)
        {
            GetPropertyInfoRequestData r = new GetPropertyInfoRequestData();
            r.IDOName = Xml.Text(e, "IDOName", null);
            // A flag missing from the element reads as false, because the nullable cast of a null
            // attribute is null.
            r.IncludeClassNotesFlag = (bool?)e.Attribute("IncludeClassNotesFlag") ?? false;
            r.IncludeSuspendingInsertInfo = (bool?)e.Attribute("IncludeSuspendingInsertInfo") ?? false;
            return r;
        }
    }

    /// <summary>
    /// The properties of an IDO, with the primary base table they are read from.
    /// </summary>
    public class PropertyInfoList : List<PropertyInfo>
    {
        public string PrimaryBaseTable { get; set; }
        public string PrimaryBaseTableAlias { get; set; }
    }

    public class GetPropertyInfoResponseData : PayloadBase
    {
        /// <summary>
        /// The list is created here and is read-only, so callers fill it in place through
        /// Properties rather than replacing it.
        /// </summary>
        private readonly PropertyInfoList properties = new PropertyInfoList();

        public string IDOName { get; set; }
        public string PrimaryBaseTable { get; set; }
        public string PrimaryBaseTableAlias { get; set; }
        public PropertyInfoList Properties { get { return properties; } }
        public bool ClassNotesExist { get; set; }
        public bool InsertPostedToWorkflow { get; set; }

        /// <summary>
        /// Initiators the suspending inserts apply to; null for every initiator.
        /// </summary>
        public string[] SuspendingInsertInitiatorNames { get; set; }

        internal override XElement ToElement()
        {
            XElement e = new XElement("GetPropertyInfoResponseData");
            Xml.Set(e, "IDOName", IDOName);
            Xml.Set(e, "PrimaryBaseTable", PrimaryBaseTable);
            Xml.Set(e, "PrimaryBaseTableAlias", PrimaryBaseTableAlias);
            Xml.Set(e, "ClassNotesExist", ClassNotesExist);
            Xml.Set(e, "InsertPostedToWorkflow", InsertPostedToWorkflow);
            e.Add(new XElement("Properties", properties.Select(p => p.ToElement())));
            // Null writes no element and reads back as null (every initiator). An empty array
            // writes an empty element and reads back as an empty array, so the two cases stay
            // distinct.
            if (SuspendingInsertInitiatorNames != null)
                e.Add(new XElement("SuspendingInsertInitiatorNames", SuspendingInsertInitiatorNames.Select(n => new XElement("Initiator", new XAttribute("Name", n)))));
            return e;
        }

        internal static GetPropertyInfoResponseData FromElement(XElement e)
        {
            GetPropertyInfoResponseData r = new GetPropertyInfoResponseData();
            r.IDOName = Xml.Text(e, "IDOName", null);
            r.PrimaryBaseTable = Xml.Text(e, "PrimaryBaseTable", null);
            r.PrimaryBaseTableAlias = Xml.Text(e, "PrimaryBaseTableAlias", null);
            // Only FromElement copies the table and alias onto the list. Setting the response's
            // properties later leaves the list's copies unchanged, and ToElement writes only the
            // response's own values.
            r.properties.PrimaryBaseTable = r.PrimaryBaseTable;
            r.properties.PrimaryBaseTableAlias = r.PrimaryBaseTableAlias;
            r.ClassNotesExist = (bool?)e.Attribute("ClassNotesExist") ?? false;
            r.InsertPostedToWorkflow = (bool?)e.Attribute("InsertPostedToWorkflow") ?? false;
            // ToElement always writes Properties, even with no entries, so a parsed response is
            // expected to have that element.
            r.properties.AddRange(e.Element("Properties").Elements("PropertyInfo").Select(PropertyInfo.FromElement));
            XElement initiators = e.Element("SuspendingInsertInitiatorNames");
            if (initiators != null)
                r.SuspendingInsertInitiatorNames = initiators.Elements("Initiator").Select(n => (string)n.Attribute("Name")).ToArray();
            return r;
        }
    }
}
