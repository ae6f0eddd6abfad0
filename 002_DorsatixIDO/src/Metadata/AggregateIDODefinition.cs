/*
 * Presents several IDO metadata definitions as one, answering as its own table, property, method
 * and filter collection. Definitions are added with AddIDO, which also adds their table, property,
 * method and filter counts to running totals. Name lookups walk the definitions in the order they
 * were added and return the first hit, while enumerations yield every definition's items in that
 * same order. Key, primary lock, row ID and suspend flag queries go only to the last definition
 * added, treated as the root, so at least one AddIDO call must come before them.
 */
using System.Collections.Generic;

namespace Dorsatix.IDO.Metadata
{
	class AggregateIDODefinition : IIDOMetadata, IIDOMetadataBase, ITableCollection, IPropertyCollection, IMethodCollection, IFilterCollection
	{
		private string idoName;
		/// <summary>
		/// Totals are read once in AddIDO, so the Count properties report the sizes the definitions
		/// had when they were added.
		/// </summary>
		private int totalTableCount;
		private int totalPropertyCount;
		private int totalMethodCount;
		private int totalFilterCount;
		private List<IIDOMetadataInternal> idoDefinitionList = new List<IIDOMetadataInternal>();

		public AggregateIDODefinition(string idoName)
		{
			this.idoName = idoName;
		}

		public void AddIDO(IIDOMetadataInternal idoDef)
		{
			// Order matters: the last definition added becomes RootIDO, and earlier ones win name
			// lookups.
			idoDefinitionList.Add(idoDef);

			totalTableCount          += ((IIDOMetadata)idoDef).Tables.Count;
			totalPropertyCount       += ((IIDOMetadata)idoDef).Properties.Count;
			totalMethodCount         += ((IIDOMetadata)idoDef).Methods.Count;
			totalFilterCount         += idoDef.Filters.Count;
		}

		#region IIDOMetadata implementation

		public string Name
		{
			get { return idoName; }
		}

		public ITableCollection Tables
		{
			// Each collection view returns this object; the explicit interface members below do
			// the merging.
			get { return this; }
		}

		public IPropertyCollection Properties
		{
			get { return this; }
		}

		public IMethodCollection Methods
		{
			get { return this; }
		}

		public IFilterCollection Filters
		{
			get { return this; }
		}
		public Property[] PrimaryKeyProperties
		{
			get
			{
				return RootIDO.PrimaryKeyProperties;
			}
		}

		public bool IsPrimaryKey(string propertyName)
		{
			return RootIDO.IsPrimaryKey(propertyName);
		}

		/// <summary>
		/// Returns a list of LockedRowID Properties for a particular table alias
		/// </summary>
		public Property[] GetLockProperties(string tableAlias)
		{
			// Asks only the first definition that owns the alias; returns null when none does.
			IIDOMetadataInternal tableIDO = FindIDOForTableAlias(tableAlias);
			Property[] lockPropertyList = null;

			if (tableIDO != null)
			{
				lockPropertyList = ((IIDOMetadata)tableIDO).GetLockProperties(tableAlias);
			}

			return lockPropertyList;
		}

		/// <summary>
		/// Returns a list of LockedRowID Properties for all base tables
		/// </summary>
		public Property[] GetPrimaryLockProperties()
		{
			return RootIDO.GetPrimaryLockProperties();
		}

		/// <summary>
		/// Returns the Primary Table's RowID Property
		/// </summary>
		public Property GetPrimaryRowIDProperty()
		{
			return RootIDO.GetPrimaryRowIDProperty();
		}

		/// <summary>
		/// Returns the suspended_flag Property
		/// </summary>
		public Property GetSuspendFlagProperty()
		{
			return RootIDO.GetSuspendFlagProperty();
		}
		public ExtensionClassInfo[] ExtensionClassInfos
		{
			get 
			{
				// Builds a new array on each read, skipping entries whose IsEmpty is true.
				List<ExtensionClassInfo> extClassList = new List<ExtensionClassInfo>();

				foreach (IIDOMetadata idoDef in idoDefinitionList)
				{
					for (int i = 0; i < idoDef.ExtensionClassInfos.Length; i++)
					{
						if (!idoDef.ExtensionClassInfos[i].IsEmpty)
						{
							extClassList.Add(idoDef.ExtensionClassInfos[i]);
						}
					}
				}

				return extClassList.ToArray();
			
			}
		}

		#endregion
		#region ITableCollection
		Table ITableCollection.this[string alias]
		{
			get
			{
				Table table = null;

				// The loop stops at the first non-null table, so an alias in an earlier definition
				// hides the same alias in later ones, including the root.
				for (int i = 0; i < idoDefinitionList.Count && table == null; i++)
				{
					table = ((IIDOMetadata)idoDefinitionList[i]).Tables[alias];
				}

				return table;
			}
		}

		IEnumerable<Table> ITableCollection.AllTables
		{
			get 
			{
				for (int i = 0; i < idoDefinitionList.Count; i++)
				{
					foreach (Table t in ((IIDOMetadata)idoDefinitionList[i]).Tables.AllTables)
					{
						yield return t;
					}
				}
			}
		}

		/// <summary>
		/// Key column names and the primary base table come from the root only, not from the merged
		/// tables.
		/// </summary>
		IEnumerable<string> ITableCollection.KeyColumnNames { get { return RootIDO.Tables.KeyColumnNames; } }

		Table ITableCollection.PrimaryBaseTable
		{
			get { return RootIDO.Tables.PrimaryBaseTable; }
		}

		int ITableCollection.Count
		{
			get { return this.totalTableCount; }
		}

		bool ITableCollection.IsValidAlias( string alias )
		{
			bool isValid = false;
			// True if any definition accepts the alias.
			for ( int i = 0; !isValid && i < this.idoDefinitionList.Count; i++ )
			{
				isValid = ((IIDOMetadata)idoDefinitionList[ i ]).Tables.IsValidAlias( alias );
			}
			return isValid;
		}

		#endregion
		#region IPropertyCollection

		Property IPropertyCollection.this[string name]
		{
			get
			{
				Property property = null;

				// Same first-match rule as the table indexer, here for property names.
				for (int i = 0; property == null && i < idoDefinitionList.Count; i++)
				{
					property  = ((IIDOMetadata)idoDefinitionList[i]).Properties[name];
				}

				return property;
			}
		}

		int IPropertyCollection.KeyPropertyCount
		{
			get { return RootIDO.Properties.KeyPropertyCount; }
		}

		IEnumerable<Property> IPropertyCollection.All
		{
			get
			{
				for (int i = 0; i < idoDefinitionList.Count; i++)
				{
					foreach (Property p in ((IIDOMetadata)idoDefinitionList[i]).Properties.All)
					{
						yield return p;
					}
				}
			}
		}

		int IPropertyCollection.Count
		{
			get { return this.totalPropertyCount; }
		}

		Property IPropertyCollection.GetKeyProperty(short keySequence)
		{
			return RootIDO.Properties.GetKeyProperty(keySequence);
		}
		#endregion
		#region IMethodCollection
		Method IMethodCollection.this[string methodName]
		{
			get
			{
				Method method = null;

				// Method lookups also stop at the first definition that knows the name.
				for (int i = 0; method == null && i < idoDefinitionList.Count; i++)
				{
					method  = ((IIDOMetadata)idoDefinitionList[i]).Methods[methodName];
				}

				return method;
			}
		}

		IEnumerable<Method> IMethodCollection.All
		{
			get
			{
				for (int i = 0; i < idoDefinitionList.Count; i++)
				{
					foreach (Method m in ((IIDOMetadata)idoDefinitionList[i]).Methods.All)
					{
						yield return m;
					}
				}
			}
		}

		int IMethodCollection.Count
		{
			get { return this.totalMethodCount; }
		}
		#endregion

		#region IFilterCollection
		IEnumerable<Filter> IFilterCollection.this[string userOrGroupName]
		{
			get
			{
				// Unlike the other indexers, this one yields matching filters from every
				// definition rather than stopping at the first.
				for (int i = 0; i < idoDefinitionList.Count; i++)
				{
					foreach (Filter filter in idoDefinitionList[i].Filters[userOrGroupName])
					{
						yield return filter;
					}
				}
			}
		}
		IEnumerable<Filter> IFilterCollection.All
		{
			get
			{
				for (int i = 0; i < idoDefinitionList.Count; i++)
				{
					foreach (Filter filter in idoDefinitionList[i].Filters.All)
					{
						yield return filter;
					}
				}
			}
		}
		int IFilterCollection.Count
		{
			get 
			{ 
				return this.totalFilterCount; 
			}
		}


		#endregion

		#region Private Methods

		/// <summary>
		/// With no definitions added, the index becomes -1 and the list throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		IIDOMetadata RootIDO 
		{
			get
			{
				// IDO's Root object is always last in the definition
				// list
				return idoDefinitionList[idoDefinitionList.Count - 1];
			}
		}

		/// <summary>
		/// Returns the first definition whose tables accept the alias, or null.
		/// </summary>
		private IIDOMetadataInternal FindIDOForTableAlias(string tableAlias)
		{
			IIDOMetadataInternal tableIDO = null;

			for (int i = 0; tableIDO == null && i < idoDefinitionList.Count; i++)
			{
				if (((IIDOMetadata)idoDefinitionList[i]).Tables.IsValidAlias(tableAlias))
				{
					tableIDO = idoDefinitionList[i];
				}
			}

			return tableIDO;
		}

		/// <summary>
		/// Exact, case-sensitive name comparison; the first match wins and null means none.
		/// </summary>
		private IIDOMetadataInternal FindIDOByName(string idoName)
		{
			IIDOMetadataInternal tableIDO = null;

			for (int i = 0; tableIDO == null && i < idoDefinitionList.Count; i++)
			{
				if ( ((IIDOMetadata) idoDefinitionList[i]).Name == idoName)
				{
					tableIDO = idoDefinitionList[i];
				}
			}

			return tableIDO;
		}
		#endregion
	}
}
