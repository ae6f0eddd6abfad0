/*
 * Holds one IDO's tables keyed by alias, plus its key column names. Initialize reads both from the
 * metadata provider, using the IDO name and the inherited DevelopmentFlag. Add tracks which table
 * is the primary base, and the owning IDO definition also calls Add to append extra tables after
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using Dorsatix.Core;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;

namespace Dorsatix.IDO.Metadata
{
    internal class TableCollection : MetaDataCacheObject, ITableCollection
    {
        #region Instance Fields

        private Table primaryBase;
        private Dictionary<string, Table> tableMap = new Dictionary<string, Table>(23);
        private List<string> keyColumnNames = new List<string>();
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        public TableCollection(MetaDataCacheObject owner)
            :base(owner)
        {
            // An owner is required because MDProvider is resolved through it.
            if (owner == null)
                throw new ArgumentException("Invalid argument passed to TableCollection constructor.");

        }

        public void Initialize(string idoName)
        {
            // With no provider in the owner chain, nothing is loaded and the collection stays
            // empty.
            if (this.MDProvider != null)
            {
                using (SqlDb.CreateSuppressTransactionScope())
                {
                    using(MetaDataReader metaDataReader = this.MDProvider.GetTablesReader(idoName, this.DevelopmentFlag))
                    {
                        IDataReader reader = metaDataReader.DataReader;

                        while(reader.Read())
                        {
                            // Table rows: column 1 goes to the constructor, 0 is the name, 2 the
                            // table type code, 3 the join type and 4 the join clause.
                            Table t = new Table(reader.GetString(1), this);

                            t.Name = reader.GetString(0);
                            t.TableType = Table.TableTypeFromCode(reader.GetInt16(2));
                            t.JoinType = (TableJoinType)reader.GetInt16(3);
                            // Only secondary tables keep a join clause, trimmed; a null clause is
                            // left unset.
                            if (t.TableType == TableType.Secondary)
                            {
                                if (!reader.IsDBNull(4))
                                    t.JoinClause = reader.GetString(4).Trim();
                            }
                            this.Add(t);
                        }
                    }
                    
                    using (MetaDataReader metaDataReader = this.MDProvider.GetKeyColumnReader(idoName, this.DevelopmentFlag))
                    {
                        IDataReader reader = metaDataReader.DataReader;

                        while (reader.Read())
                        {
                            // Null key column names are skipped; the others are kept in reader
                            // order, duplicates included.
                            if (!reader.IsDBNull(0))
                            {
                                string keyColumn = reader.GetString(0);
                                this.keyColumnNames.Add(keyColumn);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A second table with the same alias replaces the first, and the last Primary table added
        /// becomes PrimaryBaseTable.
        /// </summary>
        public void Add(Table table)
        {
            this.tableMap[table.Alias] = table;
            if (table.TableType == TableType.Primary)
                primaryBase = table;
        }
        
        #endregion

        #region Public Properties

        /// <summary>
        /// Returns null for an unknown alias; aliases must match exactly under the dictionary's
        /// default case-sensitive comparison.
        /// </summary>
        public Table this[string alias]
        {
            get 
            {
                Table t;
                if (!this.tableMap.TryGetValue(alias, out t))
                    t = null;
                return t; 
            }
        }

        public Table PrimaryBaseTable
        {
            get { return this.primaryBase; }
        }

        public IEnumerable<Table> AllTables
        {
            get {return this.tableMap.Values;}
        }

        public int Count
        {
            get {return this.tableMap.Count;}
        }

        public bool IsValidAlias(string alias)
        {
            return this.tableMap.ContainsKey(alias);
        }

        public IEnumerable<string> KeyColumnNames
        {
            get {return this.keyColumnNames;}
        }
        #endregion
    }
}
