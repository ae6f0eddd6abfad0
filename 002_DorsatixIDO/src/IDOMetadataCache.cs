/*
 * Holds the process-wide IDO runtime state. Initialize must run first: it loads the named
 * configuration and stores its application properties, the app connection profile and the default
 * read mode. The metadata, schema-info and shared event-system caches are then created lazily from
 * that connection profile, each under its own lock, and can be dropped for rebuilding.
 * IDOMetadataCacheOwner is a singleton through which the metadata cache asks schema questions, and
 * it answers them from the runtime's schema-info cache.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.Core.DataAccess;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO
{
  internal class IDOMetadataCacheOwner : IMetadataCacheOwner
  {
    private IDOMetadataCacheOwner()
    {
    }

    public static IDOMetadataCacheOwner Instance
    {
      get { return IDOMetadataCacheOwner.instance; }
    }

    static public IDOMetadataCacheOwner instance = new IDOMetadataCacheOwner();

    /// <summary>
    /// Returns an empty string when the schema cache has no entry for the column.
    /// </summary>
    string IMetadataCacheOwner.GetDefaultValueFromSchema(string tableName, string columnName)
    {
      ColumnSchemaInfo columnSchemaInfo = IDORuntime.GetSchemaInfoCache().GetColumnSchemaInfo(tableName, columnName);
      string columnDefault = string.Empty;
      if (columnSchemaInfo != null)
        columnDefault = columnSchemaInfo.Default;

      return columnDefault;
    }

    bool IMetadataCacheOwner.TableExists(string tableName)
    {
      return IDORuntime.GetSchemaInfoCache().TableExists(tableName);
    }

    ColumnSchemaInfoMap IMetadataCacheOwner.GetTableSchema(string tableName)
    {
      return IDORuntime.GetSchemaInfoCache().GetTableColumnInfo(tableName);
    }    
  }

  #region IDORuntime
  /// <summary>
  /// Provides access to properties of the IDO runtime.
  /// </summary>
  public static class IDORuntime
  {
    /// <summary>
    /// The context travels with the current logical call, so it is null outside an IDO call.
    /// InIDOCall tests for exactly that.
    /// </summary>
    public static IRuntimeContext Context
    {
      get { return Dorsatix.Core.Common.MGCallContext<IRuntimeContext>.Value; }
    }

    public static bool InIDOCall
    {
      get { return IDORuntime.Context != null; }
    }

    public static string ConfigurationName
    {
      get { return domainConfiguration.ConfigName; }
    }


    /// <summary>
    /// Default number of rows returned by LoadCollection.
    /// </summary>
    public const int DefaultRecordCap = 200;

    // module level variables used by the cache methods
    static private readonly object schemaInfoCacheLock = new object();
    static SchemaInfoCache schemaInfoCache = null;

    static private readonly object metadataCacheLock = new object();
    static MetaDataCache metadataCache = null;

    static private EventSystemCache eventSystemCache = null;
    static private MGReadWriteLock eventSystemCacheLock = new MGReadWriteLock();
    static private readonly object initializeLock = new object();
    static private Configuration domainConfiguration = null;
    static private AppProperties domainAppProperties = null;
    static private Protocol.ReadMode defaultReadMode = Protocol.ReadMode.Committed;
    static private ConnectionProfile appConnectionProfile = null;

    /// <summary>
    /// Created on first use and then shared until DiscardMetadataCache clears it. Creation uses the
    /// connection profile stored by Initialize.
    /// </summary>
    public static MetaDataCache GetMetadataCache()
    {
      MetaDataCache cache = null;

      lock (metadataCacheLock)
      {
        if (metadataCache == null)
        {
          metadataCache =
            new MetaDataCache(
              SqlDb.ConnectionStringFromProfile(
                appConnectionProfile,
                ConnectionOptions.EnsureIsoLevel),
              IDOMetadataCacheOwner.Instance);
        }

        cache = metadataCache;
      }

      return cache;
    }

    /// <summary>
    /// Clears the metadata cache, then the schema-info cache, the stored procedure info cache, the
    /// shared event-system cache and finally the configuration cache. The next caller of each
    /// getter rebuilds it.
    /// </summary>
    public static void DiscardMetadataCache()
    {
      lock (metadataCacheLock)
      {
        // this next log message may not be that useful, but can be helpful in instances where
        // a bad cache gets loaded and ignored.
        IDORuntime.Log(LogMessageTypes.Verbose, "Discarding IDO metadata cache for {0} configuration", domainConfiguration.ConfigName);
        metadataCache = null;
      }

      IDORuntime.DiscardSchemaInfoCache();
      StoredProcInfoCache.Discard();

      EventSystemCache localCache;
      // The cache is taken out under the write lock and disposed after the lock is released, so
      // other threads only wait for the swap.
      using (eventSystemCacheLock.Lock(MGLockType.Write))
      {
        localCache = eventSystemCache;
        eventSystemCache = null;
      }

      if (localCache != null)
        localCache.Dispose();

      Dorsatix.EventSystem.DorsatixConfigCache.Discard();
    }

    public static void LogUserMessage(string messageSource, UserDefinedMessageType messageType, string message)
    {
      // The message type is converted to LogMessageTypes by its numeric value, so each
      // UserDefinedMessageType must share its number with the intended log type.
      MGLog.LogMessage(messageSource, (LogMessageTypes)((ushort)messageType), message);
    }

    public static void LogUserMessage(string messageSource, UserDefinedMessageType messageType, string format, params object[] args)
    {
      MGLog.LogMessage(messageSource, (LogMessageTypes)((ushort)messageType), format, args);
    }

    public static void DiscardSchemaInfoCache()
    {
      lock (schemaInfoCacheLock)
      {
        schemaInfoCache = null;
      }
    }

    /// <summary>
    /// True only when the configuration file set is found and contains configName.
    /// </summary>
    public static bool IsValidConfiguration(string configName)
    {
      return LoadConfiguration(configName) != null;
    }

    /// <summary>
    /// An unknown configuration name raises an MGException naming it.
    /// </summary>
    public static void ImportExtensionClassAssembly(string configName, string lockedBy, byte[] assemblyImage, byte[] debugSymbols)
    {
      Configuration config = LoadConfiguration(configName);
      if (config != null)
      {
        ExtensionClassAssemblyManager eca = new ExtensionClassAssemblyManager(config);
        eca.ImportAssembly(assemblyImage, debugSymbols, lockedBy);
      } else
        throw new MGException(string.Format("Configuration {0} not found.", configName));
    }

    public static Protocol.ReadMode DefaultReadMode
    {
      get { return IDORuntime.defaultReadMode; }
    }


    /// <summary>
    /// Follows the same lazy, locked pattern as GetMetadataCache, with its own lock and the same
    /// connection string options.
    /// </summary>
    internal static SchemaInfoCache GetSchemaInfoCache()
    {
      SchemaInfoCache cache = null;
      string connectionString;

      lock (schemaInfoCacheLock)
      {
        if (schemaInfoCache == null)
        {
          connectionString = SqlDb.ConnectionStringFromProfile(appConnectionProfile, ConnectionOptions.EnsureIsoLevel);
          schemaInfoCache = new SchemaInfoCache(connectionString);
        }

        cache = schemaInfoCache;
      }

      return cache;
    }

    internal static EventSystemCache GetEventSystemCache()
    {
      EventSystemCache cache = null;

      // When the context asks for custom event-system settings, a new cache built from those
      // settings and the session is returned. It is never stored, so each call with custom
      // settings builds another one.
      if (IDORuntime.Context.EventSystemSettings.UseCustomSettings)
      {
        IDORuntime.Log(LogMessageTypes.Information, "Creating private event system cache for user {0}", IDORuntime.Context.UserName);      
        cache = new EventSystemCache(
          IDORuntime.AppConnectionProfile,
          IDORuntime.Context.EventSystemSettings.ExcludeAccessAs,
          IDORuntime.Context.EventSystemSettings.IncludeAccessAs,
          IDORuntime.Context.EventSystemSettings.IgnoreBlankAccessAs,
          IDORuntime.Context.SessionID);
      }
      else          
      {        
        // Double-checked creation. The upgradable read lock lets a single thread test for the
        // shared cache and, if it is missing, upgrade to a write lock. The null check is repeated
        // under that write lock.
        using (eventSystemCacheLock.Lock(MGLockType.ReadUpgradable))
        {
          if (eventSystemCache == null)
          {
            using (eventSystemCacheLock.Lock(MGLockType.Write))
            {
              // re-check after acquiring the write lock
              if (eventSystemCache == null)
                eventSystemCache = new EventSystemCache(IDORuntime.AppConnectionProfile);
            }
          }
        
          cache = eventSystemCache; 
        }
      }

      return cache;
    }

    /// <summary>
    /// Runs only once per domain. While domainConfiguration is set, later calls return
    /// AlreadyInitialized. An invalid name leaves it null, so a later call can retry. Any exception
    /// is logged, and the status set so far is returned, which is FailedToInitialize when nothing
    /// completed.
    /// </summary>
    internal static IDORuntimeStatus Initialize(string configName, bool multiUserMode)
    {
      IDORuntimeStatus status = IDORuntimeStatus.FailedToInitialize;

      try
      {
        lock (initializeLock)
        {
          AppProperties appProperties;
          if (domainConfiguration != null)
            status = IDORuntimeStatus.AlreadyInitialized;
          else
          {
            StartLogging(multiUserMode);

            Configuration appConfig = IDORuntime.LoadConfiguration(configName, out appProperties);
            if (appConfig == null)
              status = IDORuntimeStatus.InvalidConfiguration;
            else
            {
              IDORuntime.domainConfiguration = appConfig;
              IDORuntime.domainAppProperties = appProperties;

              // These are set only on success. Getters such as GetMetadataCache and
              // QueryProcessDefault depend on them.
              appConnectionProfile = appConfig.GetAppConnection(ConnectionProfileType.App);
              defaultReadMode = GetDefaultReadMode();
              status = IDORuntimeStatus.Ready;
            }
          }
        }

        IDORuntime.Log(LogMessageTypes.Information, string.Format("Initialize IDO runtime app domain [{0}], status={1}", configName, status.ToString()));
      }
      catch (Exception ex)
      {
        IDORuntime.Log(LogMessageTypes.Error, string.Format("Error initializing IDO runtime app domain: {0}", ex.Message));
      }

      return status;
    }

    internal static ConnectionProfile AppConnectionProfile
    {
      get { return appConnectionProfile; }
    }

    /// <summary>
    /// ApplicationName and CompanyName return an empty string before a successful Initialize.
    /// </summary>
    internal static string ApplicationName
    {
      get
      {
        if (domainAppProperties != null)
          return domainAppProperties.AppName;
        else
          return string.Empty;
      }
    }

    internal static string CompanyName
    {
      get
      {
        if (domainAppProperties != null)
          return domainAppProperties.CompanyName;
        else
          return string.Empty;
      }
    }


    internal static void Log(LogMessageTypes messageType, string message)
    {
      MGLog.LogMessage("IDORuntime", messageType, message);
    }

    internal static void Log(LogMessageTypes messageType, string message, params object[] args)
    {
      MGLog.LogMessage("IDORuntime", messageType, message, args);
    }

    private static void StartLogging(bool multiUserMode)
    {
      // Multi-user mode adds the MultiUser log option. Otherwise logging starts with no options.
      LogOptions logOptions = multiUserMode ? LogOptions.None | LogOptions.MultiUser : LogOptions.None;
      MGLog.Start(logOptions);
    }

    /// <summary>
    /// The default is Committed. It becomes Uncommitted only when the stored process default
    /// matches "UNCOMMITTED" ignoring case. Any failure, such as a query error, leaves Committed.
    /// </summary>
    private static Dorsatix.IDO.Protocol.ReadMode GetDefaultReadMode()
    {
      Dorsatix.IDO.Protocol.ReadMode readMode = Protocol.ReadMode.Committed;

      try
      {
        string queryResult = QueryProcessDefault(ProcessDefault.CollectionReadMode);
        if (TextUtil.CompareNoCaseInv(queryResult, "UNCOMMITTED") == 0)
          readMode = Protocol.ReadMode.Uncommitted;
      }
      catch
      {
      }
      return readMode;
    }

    /// <summary>
    /// Reads one value from SystemProcessDefaults for the given type through the app connection.
    /// When no row or a null value comes back, the IDONull text is returned.
    /// </summary>
    private static string QueryProcessDefault(ProcessDefault defaultType)
    {
      string result = IDONull.Value.ToString();
      using (SqlDb db = new SqlDb(appConnectionProfile))
      {
        string sql = string.Format("SELECT [DefaultValue] FROM [SystemProcessDefaults] WITH (NOLOCK) WHERE [DefaultType] = {0}", SqlLiteral.Format((int)defaultType));
        using (SqlCommand cmd = db.Connection.CreateCommand())
        {
          cmd.CommandText = sql;
          cmd.CommandType = CommandType.Text;
          object queryResult = cmd.ExecuteScalar();
          if (!IDONull.IsNull(queryResult))
            result = queryResult.ToString();
        }
      }

      return result;
    }

    public static Configuration LoadConfiguration(string configName)
    {
      AppProperties appProperties;
      return LoadConfiguration(configName, out appProperties);
    }

    /// <summary>
    /// Both outputs are null when the configuration set can't be found or lacks configName.
    /// Otherwise the configuration's application properties are also looked up.
    /// </summary>
    private static Configuration LoadConfiguration(string configName, out AppProperties application)
    {
      DorsatixConfigs configs = DorsatixConfigs.FindAndLoad();
      Configuration config = null;

      application = null;
      if (configs != null && configs.ConfigExists(configName))
      {
        config = configs.GetConfig(configName);
        application = configs.GetAppProperties(config.Application);
      }

      return config;
    }
  } //eof public static class IDORuntime
  #endregion


}
