/*
 * Caches the parameter set SQL Server reports for a stored procedure, per procedure name and
 * connection profile, and hands out fresh SqlCommand objects built from it. StoredProcInfoCache
 * keeps one static cache per connection key, and ForProfile returns that cache. Its indexer loads
 * a StoredProcInfo the first time a procedure name is requested. CreateCommand derives the
 * parameters once, then clones them into every new command so callers can set values without
 * touching the shared template.
 */
using System;
using System.Collections.Generic;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using System.Data.SqlClient;
using System.Data;

namespace Dorsatix.IDO.DataAccess
{
    internal class StoredProcInfo : CachedObjectBase<string>
    {
        /// <summary>
        /// Shared zero-length array for procedures without parameters, so parameterList is non-null
        /// after derivation and the server is not asked again.
        /// </summary>
        private static SqlParameter[] emptyList = new SqlParameter[0];
        
        /// <summary>
        /// Guards both the lazy derivation and the cloning loop, so two threads never derive at
        /// once or copy a half-filled list.
        /// </summary>
        private object parameterListLock = new object();
        private ConnectionProfile profile = null;
        private string storedProcName = null;
        private SqlParameter[] parameterList = null;

        public StoredProcInfo(string spName, ConnectionProfile profile)
            : base(spName)
        {
            this.storedProcName = spName;
            this.profile = profile;
        }

        /// <summary>
        /// Creates a SqlCommand object for this stored proc.  The CommandText property of 
        /// the returned SqlCommand object is unbound to a specific connection and user
        /// credentials since the instance of StoredProcInfo can be part of a shared cache.
        /// </summary>
        /// <returns></returns>
        public SqlCommand CreateCommand()
        {
            SqlCommand cmd = new SqlCommand();

            lock (parameterListLock)
            {
                // If QueryParameters throws, parameterList stays null and the next call tries
                // again.
                if (parameterList == null)
                {
                    this.QueryParameters();
                }

                // The command carries no connection, so the caller must attach one before
                // executing it. Example: a procedure named OrderLoad becomes "[dbo].[OrderLoad]".
                cmd.CommandText = String.Format("[dbo].[{0}]", storedProcName);
                cmd.CommandType = CommandType.StoredProcedure;	
                 
                for (int i=0; i<parameterList.Length; i++)
                {
                    ICloneable param = parameterList[i];
                    // Cloning matters because the cached SqlParameter objects are shared by every
                    // caller of this instance; a value set on one would otherwise carry into other
                    // commands.
                    cmd.Parameters.Add(param.Clone() as SqlParameter);
                }
            }

            return cmd;
        }
        
        private void QueryParameters()
        {
            // The scope is opened before the connection, so the connection is created inside it.
            using(SqlDb.CreateSuppressTransactionScope()) 
            using(var cn = SqlDb.ConnectionFromProfile(profile))
            {
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = storedProcName;
                    cmd.CommandType = CommandType.StoredProcedure;

                    // DeriveParameters asks the server for the procedure's parameters and fills
                    // cmd.Parameters; it throws when the procedure does not exist.
                    SqlCommandBuilder.DeriveParameters(cmd);
                    if (cmd.Parameters.Count == 0)
                    {
                        this.parameterList = emptyList;
                    }
                    else
                    {
                        this.parameterList = new SqlParameter[cmd.Parameters.Count];
                        cmd.Parameters.CopyTo(this.parameterList, 0);
                    }
                }

                cn.Close();
            }
        }
    }
    internal class StoredProcInfoCache : ManagedCache<string, StoredProcInfo>
    {
        /// <summary>
        /// Static, so one map and one lock are shared by all profiles in the process.
        /// </summary>
        private static MGReadWriteLock cacheMapLock = new MGReadWriteLock();
        private static ProfileCacheMap cacheMap = new ProfileCacheMap();

        private ConnectionProfile profile = null;

        /// <summary>
        /// Passes a cache name and a ten-minute TimeSpan to ManagedCache; the profile is kept for
        /// LoadItem.
        /// </summary>
        public StoredProcInfoCache (ConnectionProfile profile)
			: base("StoredProcInfoCache", TimeSpan.FromMinutes(10))
		{
            this.profile = profile;
		}

        /// <summary>
        /// Disposes every per-profile cache under the write lock and empties the map; a later
        /// ForProfile call builds a new cache.
        /// </summary>
        public static void Discard()
        {
            using (cacheMapLock.Lock(MGLockType.MGWrite))
            {
                foreach (string profileCacheKey in cacheMap.Keys)
                {
                    StoredProcInfoCache cache = cacheMap[profileCacheKey];
                    cache.Dispose();
                }

                cacheMap.Clear();
            }
        }

        public static StoredProcInfoCache ForProfile(ConnectionProfile profile)
        {
            StoredProcInfoCache instance;
            string profileKey;

            using (cacheMapLock.Lock(MGLockType.MGRead))
            {
                profileKey = profile.ConnectionKey;
                // The write lock is taken while the read lock is still held, and the key is
                // checked again under it before adding, so only one cache is stored per connection
                // key.
                if (!cacheMap.ContainsKey(profileKey))
                {
                    using (cacheMapLock.Lock(MGLockType.MGWrite))
                    {
                        //
                        // Check one again to make sure another thread didn't slip in between locks!
                        //
                        if (!cacheMap.ContainsKey(profileKey))
                        {
                            cacheMap.Add(profileKey, new StoredProcInfoCache(profile));
                        }
                    }
                }

                // Read back under the read lock, so the caller gets whichever instance was stored,
                // even if two threads raced to add one.
                instance = cacheMap[profileKey];
            }

            return instance;
        }

        public override ICacheLock<StoredProcInfo> this[string key]
        {
            get
            {
                return base[key];
            }
        }

        /// <summary>
        /// Called by the base cache for a procedure name it does not yet hold; parameters are
        /// fetched on the first CreateCommand, not here.
        /// </summary>
        protected override StoredProcInfo LoadItem(string key)
        {
            return new StoredProcInfo(key, this.profile);
        }
	
        private class ProfileCacheMap : Dictionary<string, StoredProcInfoCache>
        {
        }
    }

}
