/*
 * Builds IDO metadata at run time from a table's column schema. The constructor makes each typed
 * column a bound property and orders key columns by primary-key position. It then adds the ItemID
 * and ItemWarnings virtual properties, takes RowPointer and RecordDate as lock properties when
 * present, and appends the user-defined field properties. The class acts as its own table,
 * property, method and filter collection. Its tables are the base table plus __udf, and its method
 * and filter lists are always empty.
 */
#define Csha
using System;
using System.Collections.Generic;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata {

internal class DynamicIDODefinition : IIDOMetadataInternal, ITableCollection, IPropertyCollection, IMethodCollection, IFilterCollection
{
	public DynamicIDODefinition(string idoName, string tableName, ColumnSchemaInfoMap schemaInfo)
	{
		List<Property> keyList = new List<Property>();
		List<Property> lockList = new List<Property>();

		this.idoName = idoName;
		// Both arguments are the table name, and DynamicIDOProperty gets the same name as its
		// table alias.
		this.primaryBaseTable = new Table(tableName, tableName);

		Property p;
		foreach (string columnName in schemaInfo.Keys)
		{
			ColumnSchemaInfo columnInfo = schemaInfo[columnName];
			if (string.IsNullOrEmpty(columnInfo.DorsatixTypeName))
				continue;

			p = new DynamicIDOProperty(columnInfo.ColumnName, tableName, columnInfo);
			// Property names keep the column's stored case, so lookups here are case-sensitive,
			// unlike SchemaInfoCache.
			this.propertyMap.Add(columnInfo.ColumnName, p);

			// Slots are filled by key position, not by column order. If the column with
			// KeySequence 2 comes first, the list becomes [null, p], and the column with
			// KeySequence 1 later fills slot 0.
			if (p.KeySequence > 0)
			{
				while (keyList.Count < p.KeySequence)
					keyList.Add(null);
				keyList[p.KeySequence - 1] = p;
			}
		}

		// Dictionary.Add throws when a column already uses a virtual or user-defined field
		// property name.
		p = VirtualProperty.CreateItemID(null);
		this.propertyMap.Add(p.Name, p);

		p = VirtualProperty.CreateItemWarnings(null);
		this.propertyMap.Add(p.Name, p);

		Property pr;
		// Looked up by exact name, so a column named rowpointer is not used.
		if (this.propertyMap.TryGetValue("RowPointer", out pr))
			lockList.Add(pr);

		Property pd;
		if (this.propertyMap.TryGetValue("RecordDate", out pd))
			lockList.Add(pd);

		this.lockProperties = lockList.ToArray();
		this.keyProperties = keyList.ToArray();

		foreach (var pdef in UserDefinedFieldsHelper.UDFPropertyDefs) {
			this.propertyMap.Add(pdef.Name, pdef);
		}
	}

	#region IIDOMetadataBase implementations

	public string Name { get { return this.idoName; } }

	public ITableCollection Tables { get { return this; } }

	public IPropertyCollection Properties { get { return this; } }

	public IMethodCollection Methods { get { return this; } }

	public IFilterCollection Filters { get { return this; } }

	public Property[] PrimaryKeyProperties { get { return this.keyProperties; } }

	public ExtensionClassInfo[] ExtensionClassInfos {
		get {
			var info = new ExtensionClassInfo [1];
			info [0] = ExtensionClassInfo.Empty;
			return info;
		}
	}

	public bool IsPrimaryKey(string propertyName) {
		bool found = false;
		for (int i = 0; ! found && i < this.keyProperties.Length; i++) {
			found = propertyName == this.keyProperties [i].Name;
		}

		return found;
	}

	#endregion

	#region IIDOMetadataInternal implementations

	/// <summary>
	/// Only the base table's alias and __udf resolve; any other alias gives null.
	/// </summary>
	Table ITableCollection.this[string alias] {
		get {
			Table t = null;
			if (alias == this.primaryBaseTable.Alias)
				t = this.primaryBaseTable;
			else if (alias == "__udf")
				t = UserDefinedFieldsHelper.UDFTableDef;
			return t;
		}
	}

	IEnumerable<Table> ITableCollection.AllTables {
		get {
			yield return this.primaryBaseTable;
			yield return UserDefinedFieldsHelper.UDFTableDef;
		}
	}

	IEnumerable<string> ITableCollection.KeyColumnNames {
		get {
			foreach (Property p in this.keyProperties)
				yield return p.Name;
		}
	}

	Table ITableCollection.PrimaryBaseTable { get { return this.primaryBaseTable; } }

	/// <summary>
	/// Matches the two tables that AllTables yields.
	/// </summary>
	int ITableCollection.Count { get { return 2; } }

	bool ITableCollection.IsValidAlias(string alias) {
		return alias == this.primaryBaseTable.Alias || alias == "__udf";
	}

	Property IPropertyCollection.this[string propertyName] {
		get {
			Property p;
			if (! this.propertyMap.TryGetValue(propertyName, out p))
				p = null;
			return p;
		}
	}

	int IPropertyCollection.KeyPropertyCount { get { return this.keyProperties.Length; } }

	IEnumerable<Property> IPropertyCollection.All {
		get { return this.propertyMap.Values; }
	}

	int IPropertyCollection.Count { get { return this.propertyMap.Count; } }

	/// <summary>
	/// keySequence is 1-based, and values out of range give null.
	/// </summary>
	Property IPropertyCollection.GetKeyProperty(short keySequence) {
		Property p = null;
		if (keySequence > 0 && keySequence <= this.keyProperties.Length)
			p = this.keyProperties[keySequence - 1];
		return p;
	}

	/// <summary>
	/// Only the base table alias has lock properties; __udf and unknown aliases give null.
	/// </summary>
	public Property[] GetLockProperties(string tableAlias) {
		Property[] list = null;
		if (tableAlias == this.primaryBaseTable.Alias)
			list = GetPrimaryLockProperties();
		return list;
	}

	public Property[] GetPrimaryLockProperties() {
		return this.lockProperties;
	}

	/// <summary>
	/// returns the primary RowPointer property or null if there isn't one
	/// </summary>
	public Property GetPrimaryRowIDProperty() {
		Property p;
		if (! this.propertyMap.TryGetValue("RowPointer", out p))
			p = null;
		return p;
	}

	/// <summary>
	/// Goes through the property indexer, so the result is null when no InWorkflow column exists.
	/// </summary>
	public Property GetSuspendFlagProperty() {
		return this.Properties["InWorkflow"];
	}

	public string InheritsFrom { get { return string.Empty; } }

	public bool ReplaceFlag { get { return false; } }

	public string LockedBy { get { return string.Empty; } }

	/// <summary>
	/// Dynamic definitions have no methods or filters, so lookups give null or empty lists.
	/// </summary>
	Method IMethodCollection.this[string methodName] {
		get {
			return null;
		}
	}

	IEnumerable<Method> IMethodCollection.All {
		get {
			return new List<Method>();
		}
	}

	int IMethodCollection.Count {
		get { return 0; }
	}

	IEnumerable<Filter> IFilterCollection.this[string userOrGroupName] {
		get {
			return new List<Filter>();
		}
	}
	IEnumerable<Filter> IFilterCollection.All {
		get {
			return new List<Filter>();
		}
	}
	int IFilterCollection.Count {
		get { return 0; }
	}

	#endregion

	private string idoName;
	private Table primaryBaseTable;
	private Dictionary<string, Property> propertyMap = new Dictionary<string, Property>();
	private Property[] keyProperties;
	private Property[] lockProperties;
}

}
