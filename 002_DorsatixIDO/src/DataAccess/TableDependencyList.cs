using System.Collections.Generic;
using System.Text.RegularExpressions;

using Dorsatix.Core.Common;
using Dorsatix.IDO.Metadata;

namespace Dorsatix.IDO.DataAccess
{
	/// <summary>
	/// Provides a list of tables in a dependency ordered
	/// manner.
	/// </summary>
    internal class TableDependencyList
    {
        //----------------------------
        //	Members
        //----------------------------
        private IIDOMetadata idoDef;

        /// <summary>
        /// Holds every alias from idoDef.Tables.AllTables, ordered so that no table comes after a
        /// table that depends on it.
        /// </summary>
        private List<string> orderedTableList;
        /// <summary>
        /// Maps each alias to every alias it depends on, directly or through other tables.
        /// </summary>
        private Dictionary<string, DistinctStringList> tableDependencies;

        //----------------------------
        //	Construction
        //----------------------------
		/// <summary>
		/// Constructs a <see cref="TableDependencyList"/> object from a given <see cref="IIDOMetadata"/>.
		/// </summary>
		/// 
		/// <param name="idoDef">
		/// The <see cref="IIDOMetadata"/> from which the list of tables will be generated.
		/// </param>
        public TableDependencyList(IIDOMetadata idoDef)
        {
            this.idoDef = idoDef;
            BuildDependencyList();
        }

        //----------------------------
        //	Properties
        //----------------------------

		/// <summary>
		/// The number of <see cref="Table"/> object aliases in this <see cref="TableDependencyList"/> object.
		/// </summary>
        public int Count { get { return orderedTableList.Count; } }
		/// <summary>
		/// Retrieves the IDO table alias at the specified index.
		/// </summary>
        /// <param name="index"></param>
		public string this[int index] { get { return orderedTableList[index]; } }

		//----------------------------
		//	Methods
		//----------------------------

		/// <summary>
		/// Retrieves a <see cref="IEnumerable{T}"/> that can be used to enumerate the <see cref="Table"/> aliases in this <see cref="DataAccess.TableDependencyList"/>.
		/// </summary>
		public IEnumerable<string> List { get { return orderedTableList; } }
		/// <summary>
		/// Retrieves the list of tables upon which the specified table is dependent.
		/// </summary>
        /// <param name="alias"></param>
		public DistinctStringList GetTableDependencies(string alias)
		{
			// An alias that is not a key throws KeyNotFoundException rather than returning null.
			return tableDependencies[alias];
		}
		#region Private Methods
        private void BuildDependencyList()
        {
            // Build a dictionary with keys of all the table aliases and values of a list of tables upon which it is dependent.
            tableDependencies = new Dictionary<string, DistinctStringList>();
            // BuildTableDependencies can add other aliases while recursing, so the check skips
            // tables already handled.
            foreach (Table serverTable in idoDef.Tables.AllTables)
            {
                if (!tableDependencies.ContainsKey(serverTable.Alias))
                    BuildTableDependencies(serverTable);
            }

            // Now sort the table list in join order
            orderedTableList = new List<string>(idoDef.Tables.Count);
            int idx;
            // Each table is inserted just before the first listed table that depends on it, or at
            // the end. Example: C depends on A and B is listed first, giving [B]; A adds as [B,
            // A]; C adds as [B, A, C].
            foreach (Table tbl in idoDef.Tables.AllTables)
            {
                idx = 0;
                foreach (string curTblAlias in orderedTableList)
                {
                    // This works because each entry holds every dependency, direct and indirect.
                    if (tableDependencies[curTblAlias].Contains(tbl.Alias)) break;
                    idx++;
                }
                orderedTableList.Insert(idx, tbl.Alias);
            }
        }
        private void BuildTableDependencies(Table table)
        {
            var tableDependencies = new DistinctStringList();
            // If this is a base table (not a true table), add this table's primary table
            if (table.TableType == TableType.Base)
            {
                // A base table depends only on the primary base table, and gets no dependencies
                // when that is null.
                if (idoDef.Tables.PrimaryBaseTable != null)
                    tableDependencies.Add(idoDef.Tables.PrimaryBaseTable.Alias);
            }
            else if (table.TableType != TableType.Primary)
            {
                // A primary table gets an empty list; any other table depends on every valid alias
                // named in its join clause except itself.
                MatchCollection matches = SqlParser.ParseExpression(table.JoinClause);
                string tableAlias, columnName;
                foreach (Match match in matches)
                {
                    if (SqlParser.IsIdentifier(match) &&
                        SqlParser.ParseColumnSpec(match.Value, out tableAlias, out columnName))
                    {
                        if (idoDef.Tables.IsValidAlias(tableAlias) && tableAlias != table.Alias)
                            tableDependencies.Add(tableAlias);
                    }
                }

                DistinctStringList dependenciesOfDependencies = new DistinctStringList();
                foreach (string alias in tableDependencies.Values)
                {
                    // A dependency is built first when missing, and its own dependencies are
                    // merged in, so each list is complete before the ordering loop reads it.
                    Table curTable = idoDef.Tables[alias];
                    if (curTable != null)
                    {
                        // Two tables whose join clauses name each other recurse here with no end,
                        // since neither is stored until its recursion returns.
                        if (!this.tableDependencies.ContainsKey(curTable.Alias))
                            BuildTableDependencies(curTable);
                        dependenciesOfDependencies.Add(this.tableDependencies[curTable.Alias]);
                    }
                }
                tableDependencies.Add(dependenciesOfDependencies);
            }
            // The entry is stored only after its dependencies are done, so a duplicate key throws
            // if a recursive call has already stored this alias.
            this.tableDependencies.Add(table.Alias, tableDependencies);
        }
		#endregion
    }
}
