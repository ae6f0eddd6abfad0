/*
 * Serves IDO metadata on the server side: it lazily builds shared collections of IDO definitions,
 * property classes, attribute sets and custom assemblies, and it hands out readers over metadata
 * queries. Each collection property creates its object on first access under its own lock, so
 * threads building different collections do not wait on each other. Each reader method opens a new
 * connection from the stored connect string, binds it to a command from a query class, and wraps
 * both in a MetaDataReader. GetPropertyInfo combines an IDO definition with column defaults
 * supplied by the cache owner into a response payload.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Data.SqlClient;

using Dorsatix.Core.Framework; // dependance on Dorsatix.Core
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.Metadata {
  /// <summary>
  /// This is the server side implementation.
  /// </summary>
  public class MetaDataCache : MetaDataCacheBase, IMetaDataProvider, IMetaDataProviderBase {
    // owner of the cache
    private IMetadataCacheOwner cacheOwner;
    /// <summary>
    /// Created on first access by the matching property; this class never clears them.
    /// </summary>
    private PropertyClassCollection propertyClasses;
    private AttributeSetCollection attributeSets;
    private IDODefinitionCollection idoDefinitions;
    private CustomAssemblyCache customAssemblyCache;
    /// <summary>
    /// Used for every connection opened by GetConnection.
    /// </summary>
    private string dbConnectString = String.Empty;

    // constants for critical sections
    private readonly Object propClassLock = new Object();
    /// <summary>
    /// One lock per lazily built collection.
    /// </summary>
    private readonly Object attrSetLock = new Object();
    private readonly Object idoDefLock = new Object();
    private readonly Object customAssemblyLock = new Object();

    /// <summary>
    /// The owner passed here supplies the schema default values read by GetPropertyInfo.
    /// </summary>
    internal MetaDataCache(string dbConnectString, IMetadataCacheOwner owner) {
      this.dbConnectString = dbConnectString;
      cacheOwner = owner;
    }

    /// <summary>
    /// The collection of IDO definitions, created on first use.
    /// </summary>
    public IDODefinitionCollection IDODefinitions {
      get {
        bool acquire = false;
        try {
          // Monitor.Enter with a ref flag records whether the lock was taken, so the finally block
          // releases only a lock that is actually held.
          Monitor.Enter(this.idoDefLock, ref acquire);
          if (idoDefinitions == null)
            idoDefinitions = new IDODefinitionCollection(this);
        } finally {
          if (acquire)
            Monitor.Exit(this.idoDefLock);
        }
        return idoDefinitions;
      }
    }

    public CustomAssemblyCache CustomAssemblies {
      get {
        bool acquire = false;
        try {
          Monitor.Enter(this.customAssemblyLock, ref acquire);
          if (customAssemblyCache == null) {
            customAssemblyCache = new CustomAssemblyCache(this);
            // Initialize runs inside the lock, so no caller receives the cache before it has been
            // initialized.
            customAssemblyCache.Initialize();
          }
        } finally {
          if (acquire)
            Monitor.Exit(this.customAssemblyLock);
        }
        return customAssemblyCache;
      }
    }

    /// <summary>
    /// Returns null when no definition exists for the IDO and user.
    /// </summary>
    public GetPropertyInfoResponseData GetPropertyInfo(string idoName, string userID) {
      GetPropertyInfoResponseData info = null;
      IIDOMetadata idoDef = IDODefinitions.GetIDODefinition(idoName, userID);

      if ((idoDef != null)) {
        Table table = idoDef.Tables.PrimaryBaseTable;

        info = new GetPropertyInfoResponseData();
        info.IDOName = idoDef.Name;

        // add the primary base table details
        if (table != null) {
          info.PrimaryBaseTable = table.Name;
          info.PrimaryBaseTableAlias = table.Alias;
        }

        // iterate through the properties and obtain the needed info
        // for the response
        foreach (Property prop in idoDef.Properties.All) {
          string defaultValue = null;

          // get the default value for the property -- only applicable to tbl props
          if (prop.Implementation == PropertyImpl.Bound) {
            Table propTable = idoDef.Tables[prop.TableAlias];
            string propColumn = prop.ColumnName;

            if (propTable != null)
              defaultValue = this.cacheOwner.GetDefaultValueFromSchema(propTable.Name, propColumn);
          }

          info.Properties.Add(new PropertyInfo(prop, defaultValue));
        }

        // The primary base table name and alias are copied onto the property collection as well as
        // onto the response itself.
        if (idoDef.Tables.PrimaryBaseTable != null) {
          info.Properties.PrimaryBaseTable = idoDef.Tables.PrimaryBaseTable.Name;
          info.Properties.PrimaryBaseTableAlias = idoDef.Tables.PrimaryBaseTable.Alias;
        }

      } // end if idoDef != null

      return (info);
    }


    public IPropertyClassCollection PropertyClasses {
      get {
        bool acquire = false;
        try {
          Monitor.Enter(this.propClassLock, ref acquire);
          if (propertyClasses == null) {
            propertyClasses = new PropertyClassCollection(this);
            // Load also runs under the lock, so concurrent first callers trigger a single load.
            propertyClasses.Load();
          }
        } finally {
          if (acquire)
            Monitor.Exit(this.propClassLock);
        }
        return propertyClasses;
      }
    }


    public IAttributeSetCollection AttributeSets {
      get {
        bool acquire = false;
        try {
          Monitor.Enter(this.attrSetLock, ref acquire);
          if (attributeSets == null) {
            // Unlike the other collections, attribute sets are created without a reference to this
            // cache and without an explicit load.
            attributeSets = new AttributeSetCollection();
          }
        } finally {
          if (acquire)
            Monitor.Exit(this.attrSetLock);
        }
        return attributeSets;
      }
    }

    #region Metadata readers

    /// <summary>
    /// The connection is returned already open, and the caller takes ownership of it.
    /// </summary>
    public override SqlConnection GetConnection() {
      SqlConnection conn = new SqlConnection(dbConnectString);
      conn.Open();
      return conn;
    }

    /// <summary>
    /// The connection opened here is not closed in this method; it goes with the command into the
    /// returned MetaDataReader.
    /// </summary>
    public MetaDataReader GetIDOListReader(string projectFilter) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOListQuery.CreateCommand(projectFilter);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetIDOReader(string projectFilter, string idoFilter, string userID) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOQuery.CreateCommand(userID, projectFilter, idoFilter);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetTablesReader(string idoName, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOTableQuery.CreateCommand(idoName, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetPropertyReader(string idoName, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOPropertiesQuery.CreateCommand(idoName, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetMethodReader(string idoName, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOMethodQuery.CreateCommand(idoName, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetMethodParametersReader(string idoName, string methodFilter, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOMethodParametersQuery.CreateCommand(idoName, methodFilter, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetMethodResultSetReader(string idoName, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = IDOMethodResultSetQuery.CreateCommand(idoName, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    public MetaDataReader GetKeyColumnReader(string idoName, int developmentFlag) {
      SqlConnection conn = GetConnection();
      SqlCommand cmd = KeyColumnQuery.CreateCommand(idoName, developmentFlag);
      cmd.Connection = conn;
      return new MetaDataReader(conn, cmd);
    }

    /// <summary>
    /// Here the command is built first and the opened connection is read back from it, which gives
    /// the same pairing as the methods above.
    /// </summary>
    public MetaDataReader GetPropertyClassReader() {
      SqlCommand cmd = PropertyClassQuery.CreateCommand();
      cmd.Connection = GetConnection();
      return new MetaDataReader(cmd.Connection, cmd);
    }

    public MetaDataReader GetCustomAssemblyReader(string assemblyName, int? developmentFlag, bool includeAssemblyImage) {
      SqlCommand cmd = CustomAssemblyQuery.CreateCommand(assemblyName, developmentFlag, includeAssemblyImage);
      cmd.Connection = GetConnection();
      return new MetaDataReader(cmd.Connection, cmd);
    }

    public MetaDataReader GetUETPropertyReader(string tableName, string alias) {
      SqlCommand cmd = UETPropertyQuery.CreateCommand(tableName, alias);
      cmd.Connection = GetConnection();
      return new MetaDataReader(cmd.Connection, cmd);
    }
    #endregion

  } // end class

  /// <summary>
  /// Holds an IDO name with an assembly name and a qualified class name.
  /// </summary>
  public struct ExtensionClassInfo {
    public readonly string IDOName;
    public readonly string AssemblyName;
    public readonly string QualifiedClassName;
    public static readonly ExtensionClassInfo Empty;

    public ExtensionClassInfo(string idoName, string assemblyName, string qualifiedClassName) {
      this.IDOName = idoName;
      this.AssemblyName = assemblyName;
      this.QualifiedClassName = qualifiedClassName;
    }

    /// <summary>
    /// Only the assembly name is checked, so any value with an empty assembly name counts as empty,
    /// as the static Empty value does.
    /// </summary>
    public bool IsEmpty { get { return AssemblyName == String.Empty; } }

    static ExtensionClassInfo() {
      Empty = new ExtensionClassInfo(String.Empty, String.Empty, String.Empty);
    }
  } // end struct
}
