/*
 * Serves IDO definitions by name from a cache keyed on IDO name. On first use it reads the full
 * IDO list into an IDOVersionInfoMap. GetIDODefinition then picks the version entry, loads either
 * the production definition or the caller's development definition on demand, and stores it on
 * that entry. For an IDO with InheritsFrom, it wraps the whole chain in an AggregateIDODefinition.
 * Names starting with "TABLE!" are served from the schema cache when the table exists, and "SP!"
 * names not in the list get a shared definition. All map access happens under versionInfoLock,
 * which nested private calls take again on the same thread.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Transactions;
using Dorsatix.IDO;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.Core.DataAccess;

namespace Dorsatix.IDO.Metadata
{
    public class IDODefinitionCollection : MetaDataCacheObject
    {
        #region Instance Fields

        /// <summary>
        /// Guards the lazy map and every read or write of its entries. A C# lock is reentrant, so
        /// the nested acquisitions made within one call do not block.
        /// </summary>
        private readonly object versionInfoLock = new object();

        private IMetaDataProvider mdProvider;
        private IDOVersionInfoMap idoVersionInfoMap;

        #endregion

        #region Public Methods

        /// <summary>
        /// Throws ArgumentException for a null provider. Created without an owner, this object
        /// supplies the provider through its MDProvider override, and the objects it owns reach
        /// that provider through their owner chain.
        /// </summary>
        public IDODefinitionCollection(IMetaDataProvider mdProvider) 
            : base()
        {
            if (mdProvider == null)
                throw new ArgumentException("Invalid argument passed to IDODefinitionCollection constructor.");

            this.mdProvider = mdProvider;
        }

        public IIDOMetadata GetIDODefinition(string idoName, string userID)
        {
            IIDOMetadata defToReturn = null;
            // Entries are looked up by the part after the first dot, so "X.Items" is looked up as
            // "Items".
            string unprefixedName = this.TrimPrefix(idoName);

            lock (this.versionInfoLock)
            {
                IDOVersionInfo info = this.IDOVersionInfoMap[unprefixedName];
                IIDOMetadataInternal def = null;

                // A "TABLE!" name not yet in the map is added on its first request if the schema
                // cache knows the table, and later requests find that entry.
                if (info == null && IDODefinition.IsDynamicTableIDO(idoName))
                {
                    SchemaInfoCache schemaCache = IDORuntime.GetSchemaInfoCache();
                    if (schemaCache.TableExists(this.GetDynamicTableIDOTableName(idoName)))
                    {
                        info = new IDOVersionInfo(idoName);
                        this.IDOVersionInfoMap[unprefixedName] = info;
                    }
                }

                if (info != null)
                {
                    // A replacing IDO recorded in ReplacedBy is loaded in place of this one; the
                    // IDO's own name is loaded only if that gives null.
                    if (!String.IsNullOrEmpty(info.ReplacedBy))
                        def = this.LoadIDODefinition(info.ReplacedBy, userID);

                    if (def == null)
                        def = this.LoadIDODefinition(info.Name, userID);

                }
                else if (IDODefinition.IsDynamicSpIDO(idoName))
                {
                    // Only an "SP!" name with no map entry gets the shared DynamicSpIDODefinition
                    // instance.
                    def = DynamicSpIDODefinition.Instance;
                }

                if (def != null)
                {
                    // A definition without InheritsFrom is returned as is; otherwise its whole
                    // inheritance chain is combined.
                    if (string.IsNullOrEmpty(def.InheritsFrom))
                    {
                        defToReturn = def;
                    }
                    else
                    {
                        defToReturn = this.CreateAggregateIDODefinition(def, userID);
                    }
                }
            }

            return defToReturn;
        }

        public string[] GetIDONames()
        {
            string[] names = null;
            lock (this.versionInfoLock)
            {
                names = this.IDOVersionInfoMap.GetIDONames();
            }
            
            return names;
        }

        public string[] GetIDONamesForUser(string userName)
        {
            string[] names = null;
            lock (this.versionInfoLock)
            {
                names = this.IDOVersionInfoMap.GetIDONamesForUser(userName);
            }
            
            return names;
        }

        /// <summary>
        /// Counts every map entry, including dynamic table IDOs added by GetIDODefinition, which
        /// GetIDONames leaves out.
        /// </summary>
        public int Count
        {
            get 
            {
                int count;
                lock (this.versionInfoLock)
                {
                    count = this.IDOVersionInfoMap.Count;
                }
                return count;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Strips the "TABLE!" prefix, so "TABLE!Orders" gives "Orders"; any other name gives an
        /// empty string.
        /// </summary>
        private string GetDynamicTableIDOTableName(string idoName)
        {
            string tableName = string.Empty;
            if (IDODefinition.IsDynamicTableIDO(idoName))
                tableName = idoName.Substring("TABLE!".Length);
            return tableName;
        }

        /// <summary>
        /// Adds the given definition first and then each ancestor named by InheritsFrom, loading
        /// each one for the same user, until one has no InheritsFrom. For C inheriting from B
        /// inheriting from A, the aggregate receives C, B and A in that order.
        /// </summary>
        private IIDOMetadata CreateAggregateIDODefinition(IIDOMetadataInternal idoDef, string userID)
        {
            AggregateIDODefinition aggregateIdo = new AggregateIDODefinition(idoDef.Name);
            IIDOMetadataInternal baseDef = idoDef;

            aggregateIdo.AddIDO(baseDef);
            while(!string.IsNullOrEmpty(baseDef.InheritsFrom))
            {
                baseDef = this.LoadIDODefinition(baseDef.InheritsFrom, userID);
                aggregateIdo.AddIDO(baseDef);
            };

            return aggregateIdo;
        }

        /// <summary>
        /// Returns the cached definition for the name, loading it first if needed. When the entry
        /// is locked by userID (case-insensitive), the development version is used; otherwise the
        /// production one is used. A dynamic entry builds its production definition from the schema
        /// cache. Returns null for a name not in the map.
        /// </summary>
        private IIDOMetadataInternal LoadIDODefinition(string idoName, string userID)
        {
            IIDOMetadataInternal definition = null;
            string unprefixedName = this.TrimPrefix(idoName);
            
            lock (this.versionInfoLock)
            {
                IDOVersionInfo versionInfo = this.IDOVersionInfoMap[unprefixedName];
                if (versionInfo != null)
                {
                    bool devDefLoaded = false;
                    bool loadProductionVersion = true;
                    if (versionInfo.IsLockedBy(userID))
                    {
                        loadProductionVersion = false;
                        devDefLoaded = versionInfo.DevelopmentVersionLoaded;
                        
                    }
                    else
                    {
                        loadProductionVersion = true;
                        devDefLoaded = versionInfo.ProductionVersionLoaded;
                    }

                    // devDefLoaded holds whether the chosen version, production or development, is
                    // already cached. A null query result is stored as null, so the next call
                    // queries again.
                    if (!devDefLoaded)
                    {
                        if (loadProductionVersion)
                        {
                            if (versionInfo.IsDynamicIDO)
                                versionInfo.Production = this.CreateDynamicIDODefinition(idoName);
                            else
                                versionInfo.Production = this.QueryIDOMetadata(unprefixedName, userID);

                        }
                        else
                        {
                            versionInfo.Development = this.QueryIDOMetadata(unprefixedName, userID);
                        }
                    }
                    definition = loadProductionVersion ? 
                        versionInfo.Production : versionInfo.Development;
                }
            }
            return definition; 
        }

        /// <summary>
        /// Returns the second dot-separated segment when a dot exists, and the name unchanged
        /// otherwise: "A.B.C" gives "B" and "Items" gives "Items".
        /// </summary>
        private string TrimPrefix(string idoName)
        {
            string s = idoName;
            string unprefixedName ;
            string[] unprefixedParts = s.Split('.');
            if (unprefixedParts.Length > 1)
                unprefixedName = unprefixedParts[1];
            else
                unprefixedName = idoName;
            
            return unprefixedName; 
        }

        /// <summary>
        /// Reads the column info of the table named after "TABLE!" from the schema cache and wraps
        /// it in a DynamicIDODefinition.
        /// </summary>
        private IIDOMetadataInternal CreateDynamicIDODefinition(string idoName)
        {
            SchemaInfoCache schemaCache = IDORuntime.GetSchemaInfoCache();
            string tableName = this.GetDynamicTableIDOTableName(idoName);
            ColumnSchemaInfoMap schemaInfo = schemaCache.GetTableColumnInfo(tableName);
            return new DynamicIDODefinition(idoName, tableName, schemaInfo);
        }

        /// <summary>
        /// Builds an IDODefinition from the first row of the IDO reader, or returns null when there
        /// is no row. Columns used: 0 name, 1 project, 2 description, 3 revision number, 4 revision
        /// date, 5 create date, 6 development flag, 7 locked-by user, 8 assembly, 11 inherits-from
        /// and 12 replace flag (1 means set). Columns 9 and 10 are joined with a dot into the class
        /// name, giving "." when both are null.
        /// </summary>
        private IDODefinition QueryIDOMetadata(string idoName, string userID)
        {
            IDODefinition idoDef = null;

            using(SqlDb.CreateSuppressTransactionScope())
            {
                using(MetaDataReader metaDataReader = this.MDProvider.GetIDOReader(null, idoName, userID))
                {
                    using(MGDataReader reader = new MGDataReader(metaDataReader.DataReader))
                    {
                        if (reader.Read())
                        {
                            idoDef = new IDODefinition(reader.GetString(0), this);
                            // InheritsFrom and the development flag are set here, before any
                            // collection of the new definition can be read, because the
                            // collections check them when they are built.
                            idoDef.SetInheritsFrom(reader.GetValue<string>(11, string.Empty));
                            idoDef.SetReplaceFlag(reader.GetValue<byte>(12, 0) == 1);
                            idoDef.ProjectName = reader.GetString(1);
                            idoDef.Description = reader.GetValue<string>(2, string.Empty);
                            idoDef.SetDevelopmentFlag(reader.GetInt32(6));
                            idoDef.SetLockedBy(reader.GetValue<string>(7, string.Empty));
                            idoDef.RevisionNo = reader.GetInt32(3);
                            idoDef.RevisionDate = reader.GetDateTime(4);
                            idoDef.CreateDate = reader.GetDateTime(5);
                            string assemblyName = reader.GetValue<string>(8, string.Empty);
                            string fqClassName = 
                                string.Format("{0}.{1}", 
                                    reader.GetValue<string>(9, string.Empty), 
                                    reader.GetValue<string>(10, string.Empty));
                            idoDef.SetExtensionClassInfo(new ExtensionClassInfo(idoName, assemblyName, fqClassName));

                            // A development flag of 0 means production; any other value is traced
                            // as a development version along with its LockedBy.
                            if (idoDef.DevelopmentFlag == 0)
                                Trace.WriteLine(string.Format("Loaded production {0} IDO definition.", idoDef.Name));
                            else
                                Trace.WriteLine(string.Format("Loaded development {0} IDO definition, locked by {1}.", idoDef.Name, idoDef.LockedBy));
                        }
                    }
                }
                return idoDef;
            }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Built once, on first access, from the IDO list reader. The field is set only after
        /// Initialize succeeds, so a failed read leaves it null and the next access tries again.
        /// </summary>
        private IDOVersionInfoMap IDOVersionInfoMap
        {
            get 
            {
                IDOVersionInfoMap infoMap = null;

                lock(this.versionInfoLock)
                {
                    if (this.idoVersionInfoMap == null)
                    {
                        IDOVersionInfoMap map = new IDOVersionInfoMap();

                        using (TransactionScope txnScope = SqlDb.CreateSuppressTransactionScope())
                        {
                            using(MetaDataReader reader = this.mdProvider.GetIDOListReader(null))
                            {
                                map.Initialize(reader.DataReader);
                                this.idoVersionInfoMap = map;
                            }
                        }
                    }
                    infoMap = this.idoVersionInfoMap;
                }
                return infoMap;
            }
        }

        #endregion

        #region Public Properties

        public override IMetaDataProvider MDProvider
        {
            get { return this.mdProvider; }
        }
        #endregion
    }
}
