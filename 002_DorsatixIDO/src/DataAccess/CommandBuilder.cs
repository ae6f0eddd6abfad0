using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Dorsatix.Core.Common;

using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess
{
	internal class CommandBuilder
	{
		#region Fields

		private const string ORDER_BY = "ORDER BY";
		IIDOMetadata currentIDODef = null;

		#endregion

		#region Public Methods

		/// <summary>
		/// Constructs a new CommandBuilder object
		/// for the specified IDO Definition.
		/// </summary>
		public CommandBuilder(IIDOMetadata idoDef)
		{
			currentIDODef = idoDef;
		}

		/// <summary>
		/// Builds an instance of a <c>SqlCommand</c> for inserting, updating
		/// or deleting a row in a database table.
		/// </summary>
		/// <param name="updateItem"></param>
		/// <returns></returns>
		public SaveCommand CreateCommand(IDOUpdateItem updateItem)
		{
			SaveCommand saveCmd;
			// Any action other than Insert or Update is treated as a delete.
			if (updateItem.Action == UpdateAction.Insert)
				saveCmd = CreateInsertCommand(updateItem);
			else if (updateItem.Action == UpdateAction.Update)
				saveCmd = CreateUpdateCommand(updateItem);
			else
				saveCmd = CreateDeleteCommand(updateItem);

			return saveCmd;
		}
		
		/// <summary>
		/// Corresponds to the ILoadCollection method.
		/// </summary>
		/// <param name="requestData"></param>
		/// <param name="parentPropertyAccessor"></param>
		/// <returns></returns>
		public QueryCommand CreateQuery(LoadCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor, out string idoFilters)
		{
			QueryInfo queryInfo = new QueryInfo();
			string whereClause, topClause = string.Empty;
			string orderBy = requestData.OrderBy;
			string distinctClause = string.Empty, selectClause;
			StringBuilder sb = new StringBuilder(2048);
			Table primaryBaseTable = currentIDODef.Tables.PrimaryBaseTable;
			SqlCommand cmd = new SqlCommand();
			DistinctStringList tableDependencyList = new DistinctStringList();
			PropertyList selectList;
			Bookmark bookmark = null;

			// Dirty reads are the default. A committed read is used only when the request forces
			// it, or when the request uses the default and the runtime default forces it.
			ReadMode resultReadMode = ReadMode.DirtyRead;
			if (requestData.ReadMode == ReadMode.ForceCommittedRead || 
				requestData.ReadMode == ReadMode.DefaultRead && 
				IDORuntime.DefaultReadMode == ReadMode.ForceCommittedRead)
				resultReadMode = ReadMode.ForceCommittedRead;

			// The isolation level is set inside the same command text and is restored at the end
			// of the batch.
			if (resultReadMode == ReadMode.DirtyRead)
				sb.AppendLine("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

			// Verify/adjust the properties selected
			selectList = BuildQueryPropertyList(requestData.PropertyList, requestData.Distinct);

			// Split the order by out of the filter - <c>IDORequestData.Filter</c> may
			// contain an ORDER BY clause, but <c>IDORequestData.OrderBy</c> is explicitly
			// provided by the app/DDT.
			SplitOrderBy(requestData.Filter, ref orderBy, out whereClause);

			if (requestData.EnableBookmark)
			{
				// Previous and Next continue from the bookmark the client sent back. Any other
				// load type starts a new bookmark from the requested ordering.
				if (requestData.LoadType == LoadCollectionType.Previous || requestData.LoadType == LoadCollectionType.Next)
					bookmark = Bookmark.FromXml(requestData.Bookmark);
				else
					bookmark = InitRequestBookmark(orderBy, requestData.Distinct);

				// No usable bookmark, for example when there is no row ID property, turns paging
				// off. The TOP then takes no extra row, and the default ordering applies again.
				if (bookmark == null)
					requestData.EnableBookmark = false;
			}

			// A DISTINCT query gets no default key ordering, because SQL Server requires ORDER BY
			// items to appear in the select list when DISTINCT is used.
			if (!requestData.EnableBookmark && string.IsNullOrEmpty(orderBy) && !requestData.Distinct)
				orderBy = BuildDefaultOrderBy();
				
			if (bookmark != null && bookmark.PropertyNames != null)
			{
				// Add the bookmark properties to the select list if not already included
				AddBookmarkProperties(selectList, bookmark);
			}

			// Create the SELECT-list
			selectClause = BuildSelectList(selectList, queryInfo);

			// Add the TOP modifier if a limit is given
			if (requestData.RecordCap == -1)
				topClause = string.Format(" TOP {0} ", SqlLiteral.Format(IDORuntime.DefaultRecordCap + (requestData.EnableBookmark ? 1 : 0)));
			else if (requestData.RecordCap > 0)
				topClause = string.Format(" TOP {0} ", SqlLiteral.Format(requestData.RecordCap + (requestData.EnableBookmark ? 1 : 0)));

			// Set the DISTINCT modifier if requested
			if (requestData.Distinct)
				distinctClause = "DISTINCT ";

			// Build FROM clause
			sb.AppendFormat("SELECT {4}{3}{0}\nFROM [{1}] AS [{2}]", selectClause, primaryBaseTable.Name, primaryBaseTable.Alias, topClause, distinctClause);	

			// Add the link-by and bookmark conditions
			AddLinkByClause(requestData, parentPropertyAccessor, ref whereClause);
			AddBookmarkConditions(requestData, ref whereClause);

			// Add in the idoFilter requested for the current user/scope and ClaimLevel
			idoFilters = FilterBuilder.GetFilterForCurrentUser(IDORuntime.Context, currentIDODef);
			whereClause = AddFilterClause(idoFilters, whereClause);

			// The link-by, bookmark and user filter are combined before this call so that every
			// property name in them is qualified and its table is recorded in queryInfo. The join
			// list below depends on those references.
			whereClause = PrepareSqlExpression(whereClause, currentIDODef, queryInfo);

			// The bookmark order replaces the requested ORDER BY. It lists the same properties
			// plus any promoted key, so the keyset predicate and the sort agree.
			if (bookmark != null)
				orderBy = CreateBookmarkOrderBy(bookmark, requestData.LoadType);

			// The Order By clause may contain expressions
			orderBy = PrepareSqlExpression(orderBy, currentIDODef, queryInfo);

			// Generate the INNER/OUTER JOIN clauses
			TableDependencyList tableDependencies = new TableDependencyList(currentIDODef);

			// Add the references for the query properties and those referenced in the expressions
			tableDependencyList.Add(queryInfo.ReferencedTables);
			foreach (string tableAlias in queryInfo.ReferencedTables.Values)
				tableDependencyList.Add(tableDependencies.GetTableDependencies(tableAlias));

			for (int i = 0; i < tableDependencies.Count; i++)
			{
				string tableAlias = tableDependencies[i];
				if (tableDependencyList.Contains(tableAlias))
				{
					Table tableDef = currentIDODef.Tables[tableAlias];
					if (tableDef.TableType != TableType.Primary)
						AppendTableJoinClause(sb, tableDef);
				}
			}
			
			// Append WHERE clause
			if (!string.IsNullOrEmpty(whereClause))
				sb.AppendFormat("\nWHERE {0}", whereClause);

			if (!string.IsNullOrEmpty(orderBy))
				sb.AppendFormat("\nORDER BY {0}", orderBy);

			if (resultReadMode == ReadMode.DirtyRead)
			{
				// Reset transaction isolation level so the connection can be reused...
				sb.AppendLine();
				sb.Append("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			}

			cmd.CommandType = CommandType.Text;
			cmd.CommandText = sb.ToString();

			Trace.WriteLine("CommandBuilder generated query:");
			Trace.WriteLine(cmd.CommandText);

			return new QueryCommand(this, cmd, queryInfo, bookmark);
		}

		private string CreateBookmarkOrderBy(Bookmark bookmark, LoadCollectionType loadType)
		{
			StringBuilder clause = new StringBuilder();
			if (bookmark.PropertyNames != null)
			{
				bool reverseSortDescending = false;
				if ((loadType == LoadCollectionType.Last || loadType == LoadCollectionType.Previous))
					reverseSortDescending = true;

				for (int i = 0; i < bookmark.PropertyNames.Length; i++)
				{
					// Last and Previous read the keys in reverse, so each flag is inverted. The
					// rows then arrive nearest-first to the bookmark, and TOP keeps the page
					// closest to it.
					bool descending = (bookmark.DescendingFlags[i] && !reverseSortDescending || !bookmark.DescendingFlags[i] && reverseSortDescending);
					clause.AppendFormat("{0}{1}{2}", 
						i != 0 ? ", " : string.Empty, 
						bookmark.PropertyNames[i],
						!descending ? string.Empty : " DESC");
				}
			}				

			return clause.ToString();
		}

		public QueryCommand CreateAutoNumberQuery(string propertyName, string filter)
		{
			QueryInfo queryInfo = new QueryInfo();
			SqlCommand cmd = new SqlCommand();
			StringBuilder sb = new StringBuilder();
			Property propertyDef = currentIDODef.Properties[propertyName];
			// Build SQL for SELECT-list element that determines the next autonumber
			string selectList = PrepareSqlExpression(String.Format("ISNULL(MAX({0}),0)", propertyName), currentIDODef, queryInfo);
			sb.AppendFormat("SELECT {0} FROM {1} AS {2}", selectList, currentIDODef.Tables[propertyDef.TableAlias].Name, propertyDef.TableAlias);
			if (!string.IsNullOrEmpty(filter))
				sb.AppendFormat(" WHERE {0}", PrepareSqlExpression(filter, currentIDODef, queryInfo));

			cmd.CommandType = CommandType.Text;
			cmd.CommandText = sb.ToString();

			return new QueryCommand(this, cmd, queryInfo);
		}

		/// <summary>
		/// Formats a where clause on the key properties of the specified IDO.
		/// If the IDO has multiple primary key properties then they will be ANDed together
		/// (as is common for link tables in many-to-many relationships).
		/// </summary>
		/// <param name="idoDef"></param>
		/// <returns></returns>
		public static string FormatFilterByKeyProperties(IIDOMetadata idoDef)
		{
			return FormatFilterByKey(idoDef, true, null, null);
		}

		//==========================
		#region Private Methods
		//==========================

		private void AddBookmarkConditions(LoadCollectionRequestData requestData, ref string whereClause)
		{
			string bookmarkClause = string.Empty;

			if (requestData.EnableBookmark && !string.IsNullOrEmpty(requestData.Bookmark))					
			{
				if (requestData.LoadType == LoadCollectionType.Previous || requestData.LoadType == LoadCollectionType.Next)
					bookmarkClause = CreateBookmarkClause(requestData);
			}

			if (!string.IsNullOrEmpty(bookmarkClause))
			{
				if (string.IsNullOrEmpty(whereClause))
					whereClause = bookmarkClause;
				else
					whereClause = string.Format("({0}) AND {1}", whereClause, bookmarkClause);
			}
		}

		private string CreateBookmarkClause(LoadCollectionRequestData requestData)
		{
			string compOperatorFwd, compOperatorRev;
			string[] literals;

			// Previous uses the first row of the current page and Next uses the last row.
			Bookmark bookmark = Bookmark.FromXml(requestData.Bookmark);
			int count = bookmark.PropertyNames.Length;

			if (requestData.LoadType == LoadCollectionType.Next)
			{
				literals = CreateExpressionLiterals(bookmark.PropertyNames, bookmark.LastRow);
				compOperatorFwd = ">";
				compOperatorRev = "<";
			}
			else
			{
				literals = CreateExpressionLiterals(bookmark.PropertyNames, bookmark.FirstRow);
				compOperatorFwd = "<";
				compOperatorRev = ">";
			}
				 
			StringBuilder predicate = new StringBuilder("( ");
			// Builds a keyset predicate in which each disjunct matches the bookmark row on the
			// first fieldCount-1 sort properties and lies beyond it on the next one. For Next over
			// A, B (both ascending) the result is ( ( A = a AND B > b ) OR ( A > a ) ).
			for (int i = 0; i < count; i++)
			{
				string compOperator = "=";
				StringBuilder disjunction = new StringBuilder();
				int fieldCount = count - i;
				for (int j = 0; j < fieldCount; j++)
				{
					if (j > 0)
						disjunction.Append(" AND ");

					// Only the last property of each disjunct gets a strict comparison, and a
					// descending property flips it. The direction therefore follows the ORDER BY
					// that CreateBookmarkOrderBy emits for the same flags.
					if (j == fieldCount - 1)
					{
						if (bookmark.DescendingFlags[j])
							compOperator = compOperatorRev;
						else
							compOperator = compOperatorFwd;
					}

					// SQL Server sorts NULL lowest. An ascending Next or a descending Previous
					// therefore finds every non-null value beyond a null, and the opposite
					// direction finds nothing.
					if (IDONull.IsNull(literals[j]))
					{
						string format;
						// All values must be exactly equal here, or both non-null if the direction is ascending
						if (compOperator == "=")
							format = "({0} IS NULL)";
						else if (!bookmark.DescendingFlags[j] && requestData.LoadType == LoadCollectionType.Next ||
							bookmark.DescendingFlags[j] && requestData.LoadType == LoadCollectionType.Previous)
							format = "({0} IS NOT NULL)";
						else format = "(1 = 0)"; // no row lies beyond a null in this direction

						disjunction.AppendFormat(format, bookmark.PropertyNames[j]);
					}
					else
					{
						string format;
						// If the direction is descending then we need to include all the other null values too
						if (bookmark.DescendingFlags[j] && requestData.LoadType == LoadCollectionType.Next ||
							!bookmark.DescendingFlags[j] && requestData.LoadType == LoadCollectionType.Previous)
							format = "( ({0} {1} {2}) OR ({0} IS NULL) )";
						else
							format = "({0} {1} {2})";

						disjunction.AppendFormat(format, bookmark.PropertyNames[j], compOperator, literals[j]);
					}
				}

				if (disjunction.Length > 0)
				{
					if (i != 0)
						predicate.Append(" OR ");

					if (count > 1) 
						predicate.Append("( ");

					predicate.Append(disjunction.ToString());

					if (count > 1) 
						predicate.Append(" )");
				}
			}
			// Terminating predicate
			predicate.Append(" )");

			return predicate.ToString();
		}

		private string[] CreateExpressionLiterals(string[] propertyNames, string[] internalValues)
		{
			string[] literals = new string[propertyNames.Length];
			for (int i = 0; i < propertyNames.Length; i++)
			{
				// An empty stored value becomes the IDONull marker, which CreateBookmarkClause
				// tests with IDONull.IsNull. internalValues must have at least as many entries as
				// propertyNames.
				if (string.IsNullOrEmpty(internalValues[i]))
				{
					literals[i] = IDONull.Value.ToString();
				}
				else
				{
					Property propertyDef = currentIDODef.Properties[propertyNames[i]];
					if (propertyDef == null)
						MGException.Throw("Invalid bookmark property: {0}", propertyNames[i]);

					Type propType = TypeUtil.TypeFromDorsatixType(propertyDef.EffectiveAttributes.DataType.ToString());
					// convert from internal format
					literals[i] = SqlLiteral.Format(internalValues[i], propType);
				}
			}

			return literals;
		}

		private void AddLinkByClause(LoadCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor, ref string whereClause)
		{
			if (requestData.LinkBy != null && parentPropertyAccessor != null)
			{
				StringBuilder linkBy = new StringBuilder();
				string stmtSeparator = string.Empty;

				foreach(PropertyPair pair in requestData.LinkBy)
				{
					string parentValue = parentPropertyAccessor.GetPropertyValue(pair.ParentProperty);
					// A NULL parent value needs IS NULL, because "= NULL" never matches in SQL.
					if (IDONull.IsNull(parentValue))
					{
						// The parent value is NULL
						linkBy.AppendFormat("{1}{0} IS NULL", pair.ChildProperty, stmtSeparator);
					}
					else
					{
						Type propType = currentIDODef.Properties[pair.ChildProperty].ClrType;
						// convert from internal format
						linkBy.AppendFormat("{2}{0} = {1}", pair.ChildProperty, SqlLiteral.Format(parentValue, propType), stmtSeparator);
					}

					// multiple property pairs are joined with an AND operator
					if (stmtSeparator.Length == 0) stmtSeparator = " AND ";
				}

			     if (string.IsNullOrEmpty(whereClause))
					whereClause = linkBy.ToString();
				else
					whereClause = string.Format("({0}) AND ({1})", whereClause,  linkBy);
			}
		}

		private void SplitOrderBy(string requestFilter, ref string orderBy, out string whereClause)
		{
			// Note: an ORDER BY clause may have been assigned to the request.Filter property...
			if (string.IsNullOrEmpty(orderBy))
			{
				// Find the ORDER BY substring, if any
				int pos = requestFilter.ToUpperInvariant().LastIndexOf(ORDER_BY);
				if (pos >= 0)
				{
					orderBy = requestFilter.Substring(pos + ORDER_BY.Length).Trim();
					whereClause = requestFilter.Substring(0, pos).Trim();
				}
				else
					whereClause = requestFilter;
			}
			else
				whereClause = requestFilter;
		}

		private PropertyList BuildQueryPropertyList(PropertyList requestProperties, bool distinct)
		{
			// always include RecordDate, and RowPointer properties if a base table was
			// referenced by a Property. Thus, if a Distinct query is requested no additional
			// conditions are required. 
			PropertyList selectList = new PropertyList(requestProperties);

			// DISTINCT queries get no lock properties, because extra columns would break the
			// duplicate removal. Non-distinct rows carry the RecordDate and RowPointer values that
			// later optimistic updates rely on.
			if (!distinct)
			{
				AddLockPropertiesForTable(currentIDODef.Tables.PrimaryBaseTable, selectList);

				List<Table> baseTables = GetReferencedBaseTables(selectList);

				foreach(Table table in baseTables)
				{
					AddLockPropertiesForTable(table, selectList);
				}
			}

			return selectList;
		}

		private void AddBookmarkProperties(PropertyList queryProperties, Bookmark bookmark)
		{
			for (int i = 0; i < bookmark.PropertyNames.Length; i++)
			{
				if (queryProperties.IndexOf(bookmark.PropertyNames[i]) == -1)
					queryProperties.Add(bookmark.PropertyNames[i]);
			}
		}

		private Bookmark InitRequestBookmark(string orderBy, bool distinct)
		{
			Bookmark bookmark = new Bookmark();
			List<string> propertyNames = new List<string>();
			List<bool> descendingFlags = new List<bool>();

			Property primaryKey = currentIDODef.GetPrimaryRowIDProperty();
			bool skipKeyPromotion = false;
			bool lastPropIsProperty = false;

			// The key ordering is used when no ORDER BY was given, so a bookmark always has at
			// least the key properties.
			if (string.IsNullOrEmpty(orderBy))
				orderBy = BuildDefaultOrderBy();

			// Parse the orderBy expression
			MatchCollection orderByTokens = SqlParser.ParseExpression(orderBy);
			// A token that names a property becomes an ascending sort key, and a DESC right after
			// it flips that key. Any other non-blank token clears lastPropIsProperty, so a DESC
			// after an expression is not applied to an earlier property.
			foreach (Match match in orderByTokens)
			{
				if (SqlParser.IsIdentifier(match))
				{
					if (currentIDODef.Properties[match.Value] != null)
					{
						propertyNames.Add(match.Value);
						descendingFlags.Add(false);
						lastPropIsProperty = true;
					}
					else if (TextUtil.CompareNoCaseInv(match.Value, "DESC") == 0)
					{
						if (lastPropIsProperty)
							descendingFlags[descendingFlags.Count - 1] = true;

						lastPropIsProperty = false;
					}
				}
				else
				{
					if (!Regex.IsMatch(match.Value, @"\s"))
						lastPropIsProperty = false;
				}
			}

			// Determine whether or not we need to promote the primary key to be included in the bookmark.
			if (distinct || primaryKey != null && propertyNames.Contains(primaryKey.Name) || ContainsAllKeys(propertyNames))
				skipKeyPromotion = true;

			// Is the primary property, if any, in the sort properties list? If not,
			// promote the primary key to include in the bookmark.
			if (!skipKeyPromotion)
			{
				if (primaryKey != null)
				{
					propertyNames.Add(primaryKey.Name);
					descendingFlags.Add(false);
				}
				else
				{
					IDORuntime.Log(LogMessageTypes.Sql, "{0} IDO does not support bookmarks (RowPointer property not found).", currentIDODef.Name);
					return null;
				}
			}

			// Assign the sort property name array 
			bookmark.PropertyNames = propertyNames.ToArray();
			bookmark.DescendingFlags = descendingFlags.ToArray();
			bookmark.FirstRow = new string[propertyNames.Count];
			bookmark.LastRow = new string[propertyNames.Count];

			return bookmark;
		}

		private string AddFilterClause(string filter, string whereClause)
		{
			// Both arguments must be non-null. The two clauses are wrapped in parentheses so that
			// an OR in either keeps its meaning.
			if(filter.Length == 0)
				return whereClause;
			if(whereClause.Length == 0)
				return filter;

			StringBuilder sb = new StringBuilder();
			sb.Append('(').Append(whereClause).Append(") AND (").Append(filter).Append(')');

			return sb.ToString();
		}

		private bool ContainsAllKeys(List<string> names)
		{
			// No key properties means false, so the row ID is promoted.
			bool result = currentIDODef.PrimaryKeyProperties.Length > 0;
			for (int i = 0; i < currentIDODef.PrimaryKeyProperties.Length && result == true; i++)
				result = names.Contains(currentIDODef.PrimaryKeyProperties[i].Name);

			return result;
		}
		
		private List<Table> GetReferencedBaseTables(PropertyList properties)
		{
			// Find the base table definitions referenced by the property list
			List<Table> baseTables = new List<Table>();
			foreach(string propertyName in properties.List)
			{
				Property propertyDef = currentIDODef.Properties[propertyName];
				if (propertyDef == null)
					MGException.Throw("Property {0} not found on {1} IDO.", propertyName, currentIDODef.Name);

				if (propertyDef.Implementation == PropertyImpl.Bound)
				{
					Table tableDef = currentIDODef.Tables[propertyDef.TableAlias];
					if (tableDef == null)
						MGException.Throw("IDO Definition error: The {0}.{1} property is bound to an invalid table.", currentIDODef.Name, propertyName);

					if (tableDef.TableType == TableType.Base || tableDef.TableType == TableType.SpecialBase)
					{
						if (baseTables.IndexOf(tableDef) == -1)
							baseTables.Add(tableDef);
					}
				}
			}

			return baseTables;
		}

		private void AddLockPropertiesForTable(Table table, PropertyList queryProperties)
		{
			// Add the additional property values which will be needed to compute
			// the new lock values for each row in this base table.
			Property[] lockProperties = currentIDODef.GetLockProperties(table.Alias);
			int count = (lockProperties == null) ? 0 : lockProperties.Length;

			for (int i = 0; i < count; i++)
			{
				if (queryProperties.IndexOf(lockProperties[i].Name) == -1)
					queryProperties.Add(lockProperties[i].Name);
			}
		}

		private string BuildDefaultOrderBy()
		{
			StringBuilder orderBy = new StringBuilder();
			int keyCount = currentIDODef.Properties.KeyPropertyCount;
			// Key property indexes are 1-based.
			for (short keyIndex = 1; keyIndex <= keyCount; keyIndex++)
			{
				Property keyProperty = currentIDODef.Properties.GetKeyProperty(keyIndex);
				orderBy.AppendFormat("{0}{1}", (keyIndex > 1 ? ", " : string.Empty), keyProperty.Name);
			}

			return orderBy.ToString();
		}

		private void AppendTableJoinClause(StringBuilder sb, Table tableDef)
		{
			string joinClause;
			if (tableDef.TableType == TableType.Base)
				joinClause = BuildBaseTableJoin(tableDef);
			else if (tableDef.TableType == TableType.SpecialBase)
				joinClause = BuildSpecialBaseTableJoin(tableDef);
			else
				joinClause = tableDef.JoinClause.Trim();

			sb.AppendFormat("\n{0} JOIN [{1}] AS [{2}] ON {3}", (tableDef.JoinType == TableJoinType.Inner) ? "INNER" : "LEFT OUTER", 
				tableDef.Name, tableDef.Alias, joinClause);
		}

		private string BuildBaseTableJoin(Table tableDef)
		{
			StringBuilder joinClause = new StringBuilder(512);
			Table primaryTableDef = currentIDODef.Tables.PrimaryBaseTable;
			if (primaryTableDef != null)
			{
				// A base table is joined on the same key column names as the primary base table.
				foreach(Property keyProperty in currentIDODef.PrimaryKeyProperties)
				{
					if (joinClause.Length > 0) joinClause.Append(" AND ");
					joinClause.AppendFormat("[{0}].[{2}] = [{1}].[{2}]", primaryTableDef.Alias, tableDef.Alias, keyProperty.ColumnName);
				}
			}

			return joinClause.ToString();
		}

		private string BuildSpecialBaseTableJoin(Table tableDef)
		{
			string joinClause = string.Empty;
			Table primaryTableDef = currentIDODef.Tables.PrimaryBaseTable;
			Property rowIDProperty = currentIDODef.GetPrimaryRowIDProperty();
			if (primaryTableDef != null && rowIDProperty != null)
			{
				// A special base table row is found by the primary table's name and its row ID
				// column.
				joinClause = string.Format("[{0}].[TableName] = {1} AND [{0}].[RowId] = [{2}].[{3}]",
					tableDef.Alias,
					SqlLiteral.Format(primaryTableDef.Name),
					primaryTableDef.Alias,
					rowIDProperty.ColumnName);
			}

			return joinClause;
		}

		private string BuildSelectList(PropertyList propertyList, QueryInfo queryInfo)
		{
			StringBuilder selectList = new StringBuilder(1024);
			for(int i = 0; i < propertyList.Count; i++)
			{
				Property propertyDef = currentIDODef.Properties[propertyList[i]];
				string propertyClause = string.Empty;
				if (propertyDef == null)
					MGException.Throw("The {1} IDO does not contain a property named {0}.", propertyList[i], currentIDODef.Name);

				// Unbound properties produce no column and are left out of QueryProperties.
				// QueryProperties therefore follows the select column order.
				if (propertyDef.Implementation == PropertyImpl.Bound)
				{
					propertyClause = propertyDef.FormatQualifiedColumnName();
					queryInfo.AddTableReference(propertyDef.TableAlias);
				}
				else if (propertyDef.Implementation == PropertyImpl.Derived)
					propertyClause = PrepareSqlExpression(propertyDef, queryInfo);
				else if (propertyDef.Implementation != PropertyImpl.Unbound)
					MGException.Throw("The {0}.{1} subcollection property may not be included in a query.", currentIDODef.Name, propertyDef.Name);

				if (propertyClause != string.Empty)
				{
					selectList.AppendFormat("{0}{1}",
						(selectList.Length > 0) ? ", " : string.Empty, propertyClause);

					queryInfo.QueryProperties.Add(propertyDef.Name);
				}
			}

			return selectList.ToString();
		}

		/// <summary>
		/// Prepare SQL Expression clause for derived properties
		/// </summary>
		/// <param name="prop"></param>
		/// <returns></returns>
		private string PrepareSqlExpression(Property prop, QueryInfo queryInfo)
		{
			return PrepareSqlExpression(prop.Expression, currentIDODef, queryInfo);
		}

		/// <summary>
		/// Prepares an SQL-Expression Clause for an HS, DDT, or IDOAP
		/// </summary>
		/// <param name="sqlExpression">The user-provided SQL expression</param>
		/// <param name="idoDef"></param>
		/// <param name="queryInfo">Receives info about the columns and tables this query requires</param>
		/// <returns>A fully-qualified and SQL-safe expression</returns>
		/// <exception cref="System.Exception">Either there is an error with an IDO property definition,
		/// or the sqlExpression contains a malformed name or keyword token</exception>
		internal static string PrepareSqlExpression(string sqlExpression, IIDOMetadata idoDef, QueryInfo queryInfo)
		{
			MatchCollection tokens = SqlParser.ParseExpression(sqlExpression);
			StringBuilder exprBuilder = new StringBuilder(1024);
			foreach (Match match in tokens)
			{
				string expressionText = string.Empty;
				// A token in braces is copied verbatim without its braces, so it is never resolved
				// as a property.
				if (SqlParser.IsEscaped(match))
				{
					expressionText = match.Value.Trim('{','}');
				}
				else if (SqlParser.IsIdentifier(match))
				{
					Property prop = idoDef.Properties[match.Value];
					if (prop != null)
					{
						if (prop.Implementation == PropertyImpl.Bound)
						{
							// publish the column to the RequestInfo and use the qualified name
							expressionText = prop.FormatQualifiedColumnName();
							if (queryInfo != null) queryInfo.ReferencedTables.Add(prop.TableAlias);
						}
						else if (prop.Implementation == PropertyImpl.Derived)
						{
							// this derived property's expression contains potentially recursive references to other props
							expressionText = PrepareSqlExpression(prop.Expression, idoDef, queryInfo);
						}
						else
						{
							MGException.Throw("The {0}.{1} property may not appear in a filter or expression.", idoDef.Name, prop.Name);
						}
					}
					else
						expressionText = match.Value;
				}
				else if (SqlParser.IsEqualEmptyString(match) || SqlParser.IsEqualNULL(match))
				{
					expressionText = " IS NULL";
				}
				else if (SqlParser.IsNotEqualEmptyString(match) || SqlParser.IsNotEqualNULL(match))
				{
					expressionText = " IS NOT NULL";
				}
				else if (SqlParser.IsString(match))
				{
					// check for empty string parameterization
					if (string.IsNullOrEmpty(SqlParser.GetString(match)))
						expressionText = " NULL ";
					else
					{
						// qualify a raw literal uses N'myvalue' with a leading and trailing space for the literal.
						// The leading space is for breaking up things like "Project='x'" ==> Project=N'x' because Project=( would fail
						// The trailing space is for breaking up things like "a='literalstring'Order By" ==> "a=N'literalstring'Order By" because the apostophe would fail.
						expressionText = string.Format(" N'{0}' ", SqlParser.GetString(match));
					}
				}
				else
					expressionText = match.Value;

				exprBuilder.Append(expressionText);
			}

			return exprBuilder.ToString();
		}

		private SaveCommand CreateInsertCommand(IDOUpdateItem updateItem)
		{
			SaveCommand saveCommand = null;
			Guid rowID;
			SqlCommand sqlCmd;
			sqlCmd = CreateInsertSqlCommand(updateItem, currentIDODef.Tables.PrimaryBaseTable, out rowID);

			saveCommand = new SaveCommand(this, sqlCmd, rowID);

			// Iterate all base tables other than the Update Table
			foreach(Table tableDef in currentIDODef.Tables.AllTables)
			{
				if (tableDef.TableType == TableType.Base)
				{
					sqlCmd = CreateUpdateSqlCommand(updateItem, tableDef, out rowID);
					if (sqlCmd != null)
						saveCommand.AddSecondaryCommand(sqlCmd, rowID);
				}
			}

			return saveCommand;
		}

		/// <summary>
		/// Creates a SqlCommand for inserting a new row into a Base table.
		/// </summary>
		/// <param name="updateItem">Details the intended update</param>
		/// <param name="updateTable"></param>
		/// <returns></returns>
		private SqlCommand CreateInsertSqlCommand(IDOUpdateItem updateItem, Table updateTable, out Guid rowID)
		{
			SqlCommand cmd = new SqlCommand();
			// query text fragments
			StringBuilder columnList = new StringBuilder(1024);
			StringBuilder valueList = new StringBuilder(1024);
			bool generateRowID = true;

			// Must initialize this to Guid.Empty - because the CreateInsertCommand
			// method first looks for a RowPointer property in the UpdateProperties collection.
			// If one is found the passed value is used, otherwise a RowPointer property
			// value is generated by this method. If the RowPointer property is generated
			// we need to return that value - so that any other base tables can update their
			// own respectively bound rows
			rowID = Guid.Empty;

			foreach(IDOUpdateProperty property in updateItem.Properties)
			{
				// get the definintion for the property being updated
				Property propertyDef = currentIDODef.Properties[property.Name];
				if (propertyDef == null)
					throw new Exception(string.Format("CommandBuilder.CreateInsertCommand: error property [{0}] does not exist in [{1}] IDO.", property.Name, currentIDODef.Name));

				// Only modified properties bound to this table are inserted. A read-only property
				// is included only when it is the row ID.
				if (property.Modified && propertyDef.IsBoundTo(updateTable.Alias))
				{
					// if the property is readonly it may be a computed column
					// (or it may be a column that is a PK for parent table rows that this IDO also references,
					// in which case we still need to include it.
					if (!propertyDef.IsReadOnly || propertyDef.IsRowID)
					{
						bool discardValue = false;
						// A null row ID is dropped so that one is generated below. A supplied
						// value is kept and returned through rowID.
						if (propertyDef.IsRowID)
						{
							// deal with passed in RowPointer
							if (property.IsNull)
							{
								// do not include the passed in RowPointer value
								discardValue = true;
							}
							else
							{
								rowID = (Guid)property.GetValue(typeof(Guid));
								generateRowID = false;
							}
						}
						if (!discardValue)
						{
							SqlParameter param = AddInsertParameter(columnList, valueList, propertyDef, property.IsNull ? null : property.Value);

							if (cmd == null)
								cmd = new SqlCommand();

							cmd.Parameters.Add(param);
						}
					}
				}
			}

			// If no RowPointer value was passed in we generate one here ourselves.
			if(cmd != null)
			{
				if(generateRowID)
				{
					Property propertyDef = currentIDODef.GetPrimaryRowIDProperty();
					if(propertyDef == null)
						MGException.Throw("{0} IDO definition missing RowPointer property bound to primary base table.", currentIDODef.Name);

					// The generated GUID is passed in normalized string form, because
					// AddInsertParameter parses values back from that form.
					rowID = Guid.NewGuid();
					SqlParameter param = AddInsertParameter(columnList, valueList, propertyDef, TextUtil.FormatNormalizedString(rowID));

					cmd.Parameters.Add(param);
				}
			}

			cmd.CommandType = CommandType.Text;
			// The appended SELECT @@ROWCOUNT returns the affected row count as a result of the
			// same command.
			cmd.CommandText = string.Format("INSERT [{0}] ({1}) VALUES ({2}){3}SELECT @@ROWCOUNT",
				updateTable.Name, columnList.ToString(), valueList.ToString(), Environment.NewLine);

			return cmd;
		}

		/// <summary>
		/// Creates parameter for insert command
		/// </summary>
		/// <param name="propertyList"></param>
		/// <param name="parameterList"></param>
		/// <param name="propertyDef"></param>
		/// <param name="propertyValue"></param>
		/// <returns></returns>
		private SqlParameter AddInsertParameter(StringBuilder propertyList, StringBuilder parameterList, Property propertyDef, string propertyValue)
		{
			propertyList.AppendFormat("{0}[{1}]", (propertyList.Length == 0) ? string.Empty : ", ", propertyDef.ColumnName);
			parameterList.AppendFormat("{0}{1}", (parameterList.Length == 0) ? string.Empty : ", ", propertyDef.SqlParameterName);

			object value;
			SqlParameter param = CreateParameterForProperty(propertyDef);
			// An empty or null value is stored as DBNull. Any other value must parse as the
			// property's CLR type, or an exception is thrown.
			if (string.IsNullOrEmpty(propertyValue))
				param.Value = DBNull.Value;
			else if (TextUtil.ParseNormalizedString(propertyValue, propertyDef.ClrType, out value))
				param.Value = value;
			else
				MGException.Throw("'{0}' is an invalid value for the {1}.{2} property", propertyValue, currentIDODef.Name, propertyDef.Name);
			
			return param;
		}

		/// <summary>
		/// Creates a SqlCommand for updating all tables, at least tables with potentially updated properties 
		/// </summary>
		/// <param name="updateItem"></param>
		/// <returns></returns>
		private SaveCommand CreateUpdateCommand(IDOUpdateItem updateItem)
		{
			SaveCommand saveCommand = null;
			SqlCommand sqlCmd;
			Guid rowID;
			sqlCmd = CreateUpdateSqlCommand(updateItem, currentIDODef.Tables.PrimaryBaseTable, out rowID);

			saveCommand = new SaveCommand(this, sqlCmd, rowID);

			// Iterate other base tables other than the Update Table
			foreach(Table tableDef in currentIDODef.Tables.AllTables)
			{
				if (tableDef.TableType == TableType.Base)
				{
					sqlCmd = CreateUpdateSqlCommand(updateItem, tableDef, out rowID);
					if (sqlCmd != null)
						saveCommand.AddSecondaryCommand(sqlCmd, rowID);
				}
			}

			return saveCommand;
		}

		private SqlCommand CreateSpecialInsertUpdateSqlCommand(IDOUpdateItem updateItem, Table updateTable, out Guid rowID)
		{ 
			rowID = Guid.Empty;
			return null;
		}
		/// <summary>
		/// Creates a SqlCommand for updating property values bound to the specified table
		/// </summary>
		private SqlCommand CreateUpdateSqlCommand(IDOUpdateItem updateItem, Table updateTable, out Guid rowID)
		{
			SqlCommand cmd = null;
			StringBuilder columnUpdates = new StringBuilder(1024);
			// Optimistic locking applies only to Update actions. Secondary tables on an insert are
			// always matched by key.
			bool optimisticUpdate = (updateItem.Action == UpdateAction.Update && updateItem.UseOptimisticLocking);

			rowID = Guid.Empty;

			// build column assignment list for a SQL Update command
			foreach(IDOUpdateProperty prop in updateItem.Properties)
			{
				Property propertyDef = currentIDODef.Properties[prop.Name];
				if (propertyDef == null)
					throw new Exception(string.Format("CommandBuilder.CreateUpdateCommand: error property [{0}] does not exist in [{1}] IDO.", prop.Name, currentIDODef.Name));

				// Read-only properties are never written here, unlike inserts, which keep the row
				// ID.
				if (prop.Modified && propertyDef.IsBoundTo(updateTable.Alias) && !propertyDef.IsReadOnly)
				{
					columnUpdates.AppendFormat("{0}[{1}] = {2}", (columnUpdates.Length == 0) ? string.Empty : ", ", propertyDef.ColumnName, propertyDef.SqlParameterName);

					// add a parameter based on the SqlDatabase record
					// this parameter value is used by the DAL backend when commiting the change
					SqlParameter param = CreateParameterForProperty(propertyDef);
					object value;
					if (prop.IsNull)
						param.Value = DBNull.Value;
					else if (TextUtil.ParseNormalizedString(prop.Value, propertyDef.ClrType, out value))
						param.Value = value;
					else
						MGException.Throw("'{0}' is an invalid value for the {1}.{2} property", prop.Value, currentIDODef.Name, prop.Name);

					if (cmd == null)
						cmd = new SqlCommand();

					cmd.Parameters.Add(param);
				}
			}

			// If there are properties to update...
			if (columnUpdates.Length > 0)
			{
				string whereClause;
				if (optimisticUpdate)
					whereClause = FormatOptimisticLockingWhereClause(updateTable);
				else
					whereClause = FormatFilterByKey(updateTable);

				// Build the final CommandText
				cmd.CommandType = CommandType.Text;
				// The FROM ... AS form lets the WHERE clause use the alias-qualified column names.
				cmd.CommandText = string.Format("UPDATE [{0}] SET {1} FROM [{2}] AS [{0}] WHERE {3}{4}SELECT @@ROWCOUNT",
					updateTable.Alias, columnUpdates.ToString(), updateTable.Name, whereClause, Environment.NewLine);

				// Parameter values are set after the parameters are created, because the setters
				// look parameters up by name and require them to exist.
				if (optimisticUpdate)
				{
					// we need to create parameters to update the WHERE clause placeholders
					// with the correct column names and add them to the SqlCommand
					CreateLockParameters(cmd, updateTable.Alias);
					SetLockParameterValues(cmd, updateTable.Alias, updateItem);
				}
				else
				{
					// add a parameter for each key column
					CreateKeyParameters(cmd);
					SetKeyParameterValues(cmd, updateItem);
				}
			}

			// Determine the original rowID
			if (optimisticUpdate)
			{
				// Extract the orignal rowPointer value from the ItemID parameter.
				// Even if we don't use it in an UPDATE statement, we need to track the
				// unique row identifier.
				rowID = UpdateItemID.ParseRowID(updateItem.ItemID, updateTable.Alias); 

				if (rowID == Guid.Empty)
				{
					// The ITEMID didn't yield a result so try to get rowID from the property values
					Property rowPointer = currentIDODef.GetPrimaryRowIDProperty();
					if (rowPointer != null)
					{
						int index = updateItem.Properties.IndexOf(rowPointer.Name);
						if (index != -1 && !updateItem.Properties[index].IsNull)
							rowID = (Guid)updateItem.Properties[index].GetValue(rowPointer.ClrType);
					}
				}
			}
			else
			{
				// Extract the rowID from the key properties...
				Property rowPointer = currentIDODef.GetPrimaryRowIDProperty();
				if(rowPointer != null)
				{
					IDOUpdateProperty property = updateItem.Properties[rowPointer.Name];
					if (property != null && !property.IsNull)
						rowID = property.GetValue<Guid>();
				}
			}

			return cmd;
		}

		private string FormatFilterByKey(Table updateTable)
		{
			return FormatFilterByKey(updateTable, updateTable.Alias, false);
		}

		private string FormatFilterByKey(Table updateTable, string tableAlias, bool usePropertyNames)
		{
			return FormatFilterByKey(currentIDODef, usePropertyNames, tableAlias, null);
		}

		public static string FormatFilterByKey(IIDOMetadata idoDef, string[] values)
		{
			return FormatFilterByKey(idoDef, true, null, values);
		}

		/// <summary>
		/// values must be parallel to PrimaryKeyProperties and already formatted as SQL literals.
		/// For example, keys Co and Line with { "N'A'", "1" } give "Co = N'A' AND Line = 1".
		/// </summary>
		private static string FormatFilterByKey(IIDOMetadata idoDef, bool usePropertyNames, string tableAlias = null, string[] values = null)
		{
			StringBuilder whereClause = new StringBuilder(512);
			int index = 0;
			foreach(Property propertyDef in idoDef.PrimaryKeyProperties)
			{
				string columnName;
				// Unqualified property names are meant for IDO filters that are later passed
				// through PrepareSqlExpression.
				if (usePropertyNames)
					columnName = propertyDef.Name;
				else
					columnName = propertyDef.FormatQualifiedColumnName(tableAlias);

				whereClause.AppendFormat("{0}{1} = {2}",
					(whereClause.Length == 0) ? string.Empty : " AND ",
					columnName,
					(values != null) ? values[index++] : propertyDef.SqlParameterName);
			}

			return whereClause.ToString();
		}

		private SaveCommand CreateDeleteCommand(IDOUpdateItem updateItem)
		{
			Table primaryTable = currentIDODef.Tables.PrimaryBaseTable;

			if (primaryTable == null)
				throw new Exception(string.Format("CommandBuilder.InitDeleteCommand: primary base table not defined for [{0}] IDO.", currentIDODef.Name));

			string filter;
			SqlCommand cmd = new SqlCommand();
			// Only the primary base table row is deleted. It is matched on the lock values or on
			// the key, just as for updates.
			if (updateItem.UseOptimisticLocking)
				filter = FormatOptimisticLockingWhereClause(primaryTable);
			else
				filter = FormatFilterByKey(primaryTable);
			
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = string.Format("DELETE [{1}] FROM [{0}] AS [{1}] WHERE {2}{3}SELECT @@ROWCOUNT", 
				primaryTable.Name, primaryTable.Alias, filter, Environment.NewLine);

			if (updateItem.UseOptimisticLocking)
			{
				CreateLockParameters(cmd, primaryTable.Alias);
				SetLockParameterValues(cmd, primaryTable.Alias, updateItem);
			}
			else
			{
				CreateKeyParameters(cmd);
				SetKeyParameterValues(cmd, updateItem);
			}

			return new SaveCommand(this, cmd);
		}

		/// <summary>
		/// The row matches only if its lock columns still equal the values loaded earlier. This
		/// makes the update or delete affect zero rows after a concurrent change.
		/// </summary>
		private string FormatOptimisticLockingWhereClause(Table updateTable)
		{
			Property[] lockProperties = currentIDODef.GetLockProperties(updateTable.Alias);
			StringBuilder whereClause = new StringBuilder(512);

			if (lockProperties != null)
			{
				foreach(Property propertyDef in lockProperties)
				{
					whereClause.AppendFormat("{0}{1} = {2}",
						(whereClause.Length == 0) ? string.Empty : " AND ",
						propertyDef.FormatQualifiedColumnName(),
						propertyDef.SqlParameterName);
				}
			}

			return whereClause.ToString();
		}

		/// <summary>
		/// Creates SQL parameters for each of the key properties
		/// </summary>
		/// <param name="cmd"></param>
		private void CreateKeyParameters(SqlCommand cmd)
		{
			foreach(Property keyPropertyDef in currentIDODef.PrimaryKeyProperties)
			{
				cmd.Parameters.Add(CreateParameterForProperty(keyPropertyDef));
			}
		}

		/// <summary>
		/// Sets the key parameter values for updates and deletes
		/// </summary>
		/// <param name="cmd">The SQLCommand to update</param>
		/// <param name="updateItem">The update request holding the key property values</param>
		private void SetKeyParameterValues(SqlCommand cmd, IDOUpdateItem updateItem)
		{
			foreach(Property keyPropertyDef in currentIDODef.PrimaryKeyProperties)
			{
				int index = updateItem.Properties.IndexOf(keyPropertyDef.Name);
				if (index > -1)
					SetCommandParameterValue(cmd, keyPropertyDef, updateItem.Properties[index].Value);
				else
					MGException.Throw("Key property [{0}] was not included in the update request", keyPropertyDef.Name);
			}
		}

		/// <summary>
		/// Sets the previously created parameter for key property with its associated value.
		/// </summary>
		/// <param name="cmd">The SQLCommand</param>
		/// <param name="property">The IDO property definition for the SqlParameter</param>
		/// <param name="propValue"></param>
		private void SetCommandParameterValue(SqlCommand cmd, Property property, string propValue)
		{
			object value;
			// An empty string is stored as DBNull. The parameter must already have been added by
			// CreateKeyParameters or CreateLockParameters.
			if (propValue == string.Empty)
				value = DBNull.Value;
			else if (!TextUtil.ParseNormalizedString(propValue, property.ClrType, out value))
				MGException.Throw("Error parsing property value for {0} property of {1} IDO (value='{2}', type={3})", 
					property.Name, currentIDODef.Name, propValue, property.ClrType.Name);

			SqlParameter param = cmd.Parameters[property.SqlParameterName];
			param.Value = value;
		}

		private void CreateLockParameters(SqlCommand cmd, string tableAlias)
		{
			// Missing lock properties are an error, because an optimistic WHERE clause has nothing
			// to match on without them.
			Property[] lockProperties = currentIDODef.GetLockProperties(tableAlias);
			if (lockProperties != null)
			{
				foreach(Property lockProperty in lockProperties)
				{
					cmd.Parameters.Add(CreateParameterForProperty(lockProperty));
				}
			}
			else
			{
				MGException.Throw("Error updating {0}: Verify that IDO properties for RowPointer and RecordDate exist for the base table {1} [{2}].",
					currentIDODef.Name, 
					currentIDODef.Tables[tableAlias].Name, 
					tableAlias);
			}
		}

		/// <summary>
		/// Sets the ItemId parameter values for optimistic locking updates and deletes
		/// </summary>
		/// <param name="cmd">The SQLCommand to update</param>
		/// <param name="tableAlias">The alias of the table to be updated</param>
		/// <param name="updateItem">The update request whose ItemId (or original values) form the key in the
		/// optimistic locking WHERE clause</param>
		private void SetLockParameterValues(SqlCommand cmd, string tableAlias, IDOUpdateItem updateItem)
		{
			Guid originalRowPointer = Guid.Empty;
			DateTime originalRecordDate = DateTime.MinValue;
			Property[] lockProperties = currentIDODef.GetLockProperties(tableAlias);

			UpdateItemID itemID = UpdateItemID.Parse(updateItem.ItemID);

			// A valid ItemID must hold both the row ID and the record date for this table.
			// Otherwise the lock values come from the RowPointer and RecordDate properties in the
			// request.
			if (itemID.IsValid)
			{
				originalRowPointer = itemID.GetRowID(tableAlias);
				originalRecordDate = itemID.GetRecordDate(tableAlias);

				if (originalRowPointer == Guid.Empty || originalRecordDate == DateTime.MinValue)
				{
					MGException.Throw("Error updating {0}: Either no row exists in the base table {1} [{2}] for the row in the primary base table {3}, or no properties from the {1} table were included when the collection was loaded.",
						currentIDODef.Name,
						currentIDODef.Tables[tableAlias].Name,
						tableAlias,
						currentIDODef.Tables.PrimaryBaseTable.Name);
				}

				if (lockProperties != null)
				{
					foreach(Property lockProperty in lockProperties)
					{
						SqlParameter param = cmd.Parameters[lockProperty.SqlParameterName];
						if (lockProperty.IsRowID)
							param.Value = originalRowPointer;
						else
							param.Value = originalRecordDate;
					}
				}
			}
			else
			{
				foreach(Property lockProperty in lockProperties)
				{
					int index = updateItem.Properties.IndexOf(lockProperty.Name);
					if (index > -1)
						SetCommandParameterValue(cmd, lockProperty, updateItem.Properties[index].Value);
					else
						MGException.Throw("Update request must include the _ItemId property, or the RecordDate and RowPointer properties.");							
				}
			}
		}

		/// <summary>
		/// Creates a parameter based upon dorsatix bare metal datatypes.
		/// </summary>
		/// <param name="propertyDef">defines the SqlParameter's datatype</param>
		/// <returns>The <code>SqlParameter</code></returns>
		private SqlParameter CreateParameterForProperty(Property propertyDef)
		{
			// Only the name and type are set here. The value is assigned later by the caller.
			SqlParameter param = new SqlParameter();
			param.ParameterName = propertyDef.SqlParameterName;
			param.SqlDbType = propertyDef.SqlDbType;

			return param;
		}
		#endregion
		#endregion
	}
}
