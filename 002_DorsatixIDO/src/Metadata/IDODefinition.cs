/*
 * Holds one IDO definition loaded from metadata: header values set by its loader, plus table,
 * property, method and filter collections, each built on first access under one shared lock. For
 * an IDO with no InheritsFrom, the table and property collections also receive the
 * user-defined-field table and properties. Through AddUETProperties, the property collection also
 * gets extra properties read for the primary base table. The lock and key helpers search those
 * collections, and PrimaryKeyProperties is computed once and cached. IsDerivedIDO and
 * DevelopmentFlag are read while the collections are built, so SetInheritsFrom and
 * SetDevelopmentFlag need to run before any collection is first read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using Dorsatix.IDO;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core;
using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;

namespace Dorsatix.IDO.Metadata
{
    internal class IDODefinition : MetaDataCacheObject, IIDOMetadataInternal
    {
        #region Instance Fields

        private int revisionNo;
        private int developmentFlag;
        private TableCollection tableCollection;
        private PropertyCollection propertyCollection;
        private MethodCollection methodCollection;
        private FilterCollection filterCollection;
        /// <summary>
        /// Cached result of PrimaryKeyProperties; it stays null until that getter first runs.
        /// </summary>
        private Property[] keyProperties;
        private bool replaceFlag;

        private string idoName = string.Empty;
        private string inheritsFrom = string.Empty;
	    private string projectName = string.Empty;
	    private string description = string.Empty;
	    private string lockedBy = string.Empty;

        private DateTime revisionDate = DateTime.Today;
        private DateTime createDate = DateTime.Today;
        /// <summary>
        /// Always a one-element array. SetExtensionClassInfo replaces element 0 in place, so an
        /// array already handed out by ExtensionClassInfos sees the new value.
        /// </summary>
        private ExtensionClassInfo[] extensionClassInfo = new ExtensionClassInfo[] {ExtensionClassInfo.Empty};

        /// <summary>
        /// Guards the lazy creation of every collection and of keyProperties. A C# lock is
        /// reentrant, so Properties can read Tables, and AddUETProperties can run, while the lock
        /// is held.
        /// </summary>
        private object memberInitializeLock = new object();
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="owner">The IDOMetadata instance owning this instance.</param>
        public IDODefinition(string idoName, MetaDataCacheObject owner)
            : base(owner)
        {
            this.idoName = idoName;
        }

        /// <summary>
        /// Returns null rather than an empty array when there is no primary base table, or when
        /// GetLockProperties finds nothing for it.
        /// </summary>
        public Property[] GetPrimaryLockProperties()
        {
            Table baseTable = this.Tables.PrimaryBaseTable;
            Property[] properties = null;

            if (baseTable != null)
            {
                properties = this.GetLockProperties(baseTable.Alias);
            }

            return properties;
        }

        /// <summary>
        /// Collects each property that reports IsLockProperty for the table's alias, in
        /// Properties.All order. Returns null for an unknown alias or when no property qualifies.
        /// </summary>
        public Property[] GetLockProperties(string tableAlias)
        {
            Table table = this.Tables[tableAlias];
            Property[] props = null;

            if (table != null)
            {
                ArrayList propertyList = new ArrayList(2);
                foreach (Property prop in this.Properties.All)
                {
                    if (prop.IsLockProperty(table.Alias))
                        propertyList.Add(prop);
                }

                if (propertyList.Count > 0)
                {
                    props = new Property[propertyList.Count];
                    propertyList.CopyTo(props);
                }
            }

            return props;
        }

        /// <summary>
        /// Finds the first lock property of the primary base table whose column name equals
        /// "RowPointer" exactly (case-sensitive ==), or returns null when none matches.
        /// </summary>
        public Property GetPrimaryRowIDProperty()
        {
            Property rowPointerProp = null;
            Table table = this.Tables.PrimaryBaseTable;
            foreach (Property property in this.Properties.All)
            {
                if (property.IsLockProperty(table.Alias) &&
                        property.ColumnName == "RowPointer")
                {
                    rowPointerProp = property;
                    break;
                }
            }

            return rowPointerProp;
        }

        public Property GetSuspendFlagProperty()
        {
            return this.Properties["InWorkflow"];
        }

        /// <summary>
        /// Only a positive KeySequence marks a key here; an unknown property name gives false.
        /// </summary>
        public bool IsPrimaryKey(string propertyName)
        {
            bool isPrimaryKey = false;
            Property prop = this.Properties[propertyName];

            if (prop != null)
            {
                isPrimaryKey = (prop.KeySequence > 0);
            }

            return isPrimaryKey;
        }
        #endregion
        
        #region Public Properties

        public override int DevelopmentFlag
        {
            get { return this.developmentFlag; }
        }

        /// <summary>
        /// Appends this IDO's name to the base owner path with a dot. A base of "X" and a name of
        /// "Items" give "X.Items", while an empty base gives just "Items".
        /// </summary>
        public override string OwnedBy
        {
            get 
            {
                string ownedBy = base.OwnedBy;
                if (ownedBy != String.Empty)
                    ownedBy += ".";
                ownedBy += this.Name;
                
                return ownedBy;
            }
        }

        /// <summary>
        /// The collection getters check this only once, when they build, so a later change to
        /// InheritsFrom does not alter collections already built.
        /// </summary>
        public override bool IsDerivedIDO
        {
            get { return !String.IsNullOrEmpty(this.InheritsFrom); }
        }

        public string Name
        {
            get { return this.idoName; }
        }


        public ExtensionClassInfo[] ExtensionClassInfos
        {
            get { return this.extensionClassInfo; }
        }

        /// <summary>
        /// Built once: loads the tables for this IDO's name and then, for a non-derived IDO, adds
        /// the user-defined-field table definition.
        /// </summary>
        public ITableCollection Tables
        {
            get
            {
                lock (this.memberInitializeLock)
                {
                    if (this.tableCollection == null)
                    {
                        this.tableCollection = new TableCollection(this);
                        this.tableCollection.Initialize(this.Name);
                        if (!this.IsDerivedIDO)
                        {
                            this.tableCollection.Add(UserDefinedFieldsHelper.UDFTableDef);
                        }
                    }
                }
                return this.tableCollection;
            }
        }

        /// <summary>
        /// On first access, loads the stored properties and then, for a non-derived IDO, adds the
        /// user-defined-field properties and the properties from AddUETProperties. The field is
        /// assigned before AddUETProperties runs, because that method adds to the field directly.
        /// </summary>
        public IPropertyCollection Properties
        {
            get
            {
                lock (this.memberInitializeLock)
                {
                    if (this.propertyCollection == null)
                    {
                        this.propertyCollection = new PropertyCollection(this);
                        this.propertyCollection.Initialize(this.Name);
                        if (!this.IsDerivedIDO)
                        {
                            foreach (Property prop in UserDefinedFieldsHelper.UDFPropertyDefs)
                            {
                                this.propertyCollection.Add(prop);
                            }
                            this.AddUETProperties();
                        }
                    }
                }
                return propertyCollection; 
            }
        }

        public IMethodCollection Methods
        {
            get
            {
                lock (this.memberInitializeLock)
                {
                    if (this.methodCollection == null)
                    {
                        this.methodCollection = new MethodCollection(this);
                        this.methodCollection.Initialize(this.Name);
                    }
                }
                return methodCollection; 
            }
        }

        /// <summary>
        /// When the schema cache reports no IDOFilter table, the collection is created but never
        /// initialized from metadata.
        /// </summary>
        public IFilterCollection Filters
        {
            get
            {
                lock (this.memberInitializeLock)
                {
                    if (this.filterCollection == null)
                    {
                        this.filterCollection = new FilterCollection(this);
                        if (IDORuntime.GetSchemaInfoCache().TableExists("IDOFilter"))
                            this.filterCollection.Initialize(this.Name);
                    }
                }
                return filterCollection; 
            }
        }

        /// <summary>
        /// Computed once and cached: properties with any non-zero KeySequence, in ascending
        /// sequence order. For example, A with 2, B with 1 and C with 0 give [B, A]. Properties
        /// added to the collection after the first call are not reflected.
        /// </summary>
        public Property[] PrimaryKeyProperties
        {
            get
            {
                lock (this.memberInitializeLock)
                {
                    if (this.keyProperties == null)
                    {
                        // Groups properties by sequence so that several properties sharing one
                        // sequence stay together; the SortedDictionary yields sequences in
                        // ascending order.
                        SortedDictionary<short, Dictionary<string, Property>> propsBySequence = 
                            new SortedDictionary<short, Dictionary<string,Property>>();
                        Dictionary<string, Property> sortedKeyProperties = null;
                        List<Property> keyPropertyList = null;

                        foreach (Property prop in this.Properties.All)
                        {
                            if (prop.KeySequence != 0)
                            {
                                if (propsBySequence.ContainsKey(prop.KeySequence))
                                {
                                    propsBySequence[prop.KeySequence].Add(prop.Name, prop);
                                }
                                else
                                {
                                    sortedKeyProperties = new Dictionary<string, Property>();
                                    sortedKeyProperties.Add(prop.Name, prop);
                                    propsBySequence.Add(prop.KeySequence, sortedKeyProperties);
                                }
                            }
                        }

                        keyPropertyList = new List<Property>();
                        foreach (short keySequence in propsBySequence.Keys)
                        {
                            keyPropertyList.AddRange(propsBySequence[keySequence].Values);
                        }
                        
                        this.keyProperties = keyPropertyList.ToArray();
                    }
                return this.keyProperties;
                }
            }
        }

        public string InheritsFrom
        {
            get { return this.inheritsFrom; }
        }

        public bool ReplaceFlag
        {
            get { return this.replaceFlag; }
        }

        public string LockedBy
        {
            get { return this.lockedBy; }
        }

        public void SetReplaceFlag(bool flag)
        {
            this.replaceFlag = flag;
        }

        public void SetLockedBy(string user)
        {
            this.lockedBy = user;
        }

        public void SetExtensionClassInfo(ExtensionClassInfo info)
        {
            this.extensionClassInfo[0] = info;
        }

        public string ProjectName
        {
            get { return this.projectName; }
            set { this.projectName = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public int RevisionNo
        {
            get { return this.revisionNo; }
            set { this.revisionNo = value; }
        }

        public DateTime RevisionDate
        {
            get { return this.revisionDate; }
            set { this.revisionDate = value; }
        }

        public DateTime CreateDate
        {
            get { return this.createDate; }
            set { this.createDate = value; }
        }
        #endregion
        
        #region Internal Methods

        public void SetDevelopmentFlag(int val)
        {
            this.developmentFlag = val;
        }

        public void SetInheritsFrom(string inheritsFrom)
        {
            this.inheritsFrom = inheritsFrom;
        }

        /// <summary>
        /// Scans the non-secondary tables and returns the alias of the last one whose name equals
        /// tableName exactly. When none matches, the table name itself is returned as the alias.
        /// </summary>
        internal string GetAliasForBaseTable(string tableName)
        {
            string alias = tableName;
            foreach (Table t in this.Tables.AllTables)
            {
                if (t.TableType != TableType.Secondary)
                {
                    if (t.Name == tableName)
                        alias = t.Alias;
                }
            }

            return alias;
        }
        #endregion
        
        #region Public Static Methods

        /// <summary>
        /// Dynamic table IDO names start with "TABLE!" in any letter case, so "table!Orders" also
        /// qualifies.
        /// </summary>
        public static bool IsDynamicTableIDO(string idoName)
        {
            return idoName.StartsWith("TABLE!", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Same case-insensitive prefix test, for "SP!".
        /// </summary>
        public static bool IsDynamicSpIDO(string idoName)
        {
            return idoName.StartsWith("SP!", StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool IsDynamicIDO(string idoName)
        {
            return IsDynamicTableIDO(idoName) || IsDynamicSpIDO(idoName);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Runs only from the Properties getter, after propertyCollection is assigned, and does
        /// nothing without a primary base table. Each row from the UET reader becomes a property on
        /// the primary base table's alias, with its own new attribute set registered with the
        /// provider.
        /// </summary>
        private void AddUETProperties()
        {
            if (this.Tables.PrimaryBaseTable != null )
            {
                string tableName = this.Tables.PrimaryBaseTable.Name;
                string tableAlias = this.Tables.PrimaryBaseTable.Alias;

                using (SqlDb.CreateSuppressTransactionScope())
                {
                    using(MetaDataReader uetReader = this.MDProvider.GetUETPropertyReader(tableName, tableAlias))
                    {
                        using(MGDataReader reader = new MGDataReader(uetReader.DataReader))
                        {
                            while(reader.Read())
                            {
                                // Row columns used: 0 property name, 1 column name, 2 property
                                // class, 3 SQL type name, 4 length, 5 scale and 6 expression.
                                Property uetProp = new Property(
                                    reader.GetString(0), 
                                    0, 
                                    this.propertyCollection);

                                uetProp.PropertyClass = reader.GetNullableString(2, string.Empty);
                                uetProp.ColumnName = reader.GetNullableString(1, string.Empty);
                                uetProp.TableAlias = tableAlias;
                                
                                // A property with no column name becomes Derived; otherwise it is
                                // Bound to that column.
                                if (String.IsNullOrEmpty(uetProp.ColumnName))
                                    uetProp.Implementation = PropertyImpl.Derived;
                                else
                                    uetProp.Implementation = PropertyImpl.Bound;

                                uetProp.Expression = reader.GetNullableString(6, string.Empty);
                                // A fresh GUID per property links it to the attribute set created
                                // next. That set carries the data type mapped from the SQL type
                                // name plus an optional length and scale, and it uses this
                                // definition's DevelopmentFlag.
                                uetProp.AttributeSetId = Guid.NewGuid();
                                AttributeSet attrSet = new AttributeSet(
                                    uetProp.AttributeSetId, this.DevelopmentFlag);
                                SqlDbType dbType = TypeUtil.SqlDbTypeFromSqlTypeName(reader.GetString(3));
                                attrSet[AttributeName.DataType] = TypeUtil.DorsatixTypeFromSqlDbType(dbType);
                                short? len = reader.GetNullableInt16(4);
                                // Length and scale are stored as text, and only when the column is
                                // not null; a length of 40 is stored as "40".
                                if (len.HasValue)
                                    attrSet[AttributeName.DataLength] = len.ToString();
                                byte? scale = reader.GetNullableByte(5);
                                if (scale.HasValue)
                                    attrSet[AttributeName.DataDecimalPos] = scale.ToString();
                                this.MDProvider.AttributeSets.Add(attrSet);
                                this.propertyCollection.Add(uetProp);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
