/*
 * Caches extension class assemblies by assembly name and hands out loaded Assembly objects on
 * demand. Initialize fills the map from metadata rows, one CustomAssembly per name, without
 * loading any code. GetAssembly chooses the development copy when the requesting user holds the
 * assembly's lock, and the production copy otherwise; it loads that copy lazily, from a local
 * idoxca folder if present or else from the image stored in the database. Reflection-only requests
 * load a fresh assembly each time and are never cached. GetAssemblyByFullName, GetAssembly and
 * Clear all take customAssemblyMap's lock, so lookups and lazy loads are serialized.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorsatix.IDO;
using Dorsatix.IDO.Metadata;
using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;
using Dorsatix.Core.Configuration;
using System.Reflection;
using System.Data;
using System.IO;

namespace Dorsatix.IDO.Metadata
{
    public class CustomAssemblyCache
    {
        private IMetaDataProvider mdProvider;
        /// <summary>
        /// Keyed by CustomAssembly.AssemblyName; each entry also caches its production and
        /// development Assembly once they have been loaded.
        /// </summary>
        private Dictionary<string, CustomAssembly> customAssemblyMap = new Dictionary<string, CustomAssembly>();
        /// <summary>
        /// One lock guards both the map and the lazy loads, so two threads cannot load the same
        /// assembly at the same time.
        /// </summary>
        private Object customAssemblyMapLock = new Object();

        public CustomAssemblyCache(IMetaDataProvider mdProvider)
        {
            this.mdProvider = mdProvider;
        }

        public void Initialize()
        {
            using (SqlDb.CreateSuppressTransactionScope())
            {
                // Passes no name and no flag, with false, to get the list rows; their columns are
                // read as 0 assembly name, 1 file name, 2 lock holder (nullable) and 3 full name.
                using (MetaDataReader mdReader = mdProvider.GetCustomAssemblyReader(null, null, false))
                {
                    IDataReader reader = mdReader.DataReader;
                    while (reader.Read())
                    {
                        string assemblyName = reader.GetString(0);

                        // Duplicate names keep the first row; calling Initialize again without
                        // Clear also leaves existing entries and their loaded assemblies
                        // untouched.
                        if (!customAssemblyMap.ContainsKey(assemblyName))
                        {
                            // A null lock column becomes an empty string, which IsLockedBy never
                            // matches.
                            string lockedBy = string.Empty;
                            if (!reader.IsDBNull(2))
                                lockedBy = reader.GetString(2);

                            CustomAssembly custAssembly =
                                new CustomAssembly(assemblyName, reader.GetString(3), lockedBy, reader.GetString(1));
                            this.customAssemblyMap[custAssembly.AssemblyName] = custAssembly;
                        }
                    }//while
                }//using
            }//using
        }

        public Assembly GetAssemblyByFullName(string fullName)
        {
            return this.GetAssemblyByFullName(fullName, false);
        }

        public Assembly GetAssemblyByFullName(string fullName, bool forReflection)
        {
            Assembly assembly = null;

            if (!string.IsNullOrEmpty(fullName))
            {
                // GetAssembly is called while this lock is held and takes the same lock again; C#
                // lock is reentrant, so the nested call does not block.
                lock (customAssemblyMapLock)
                {
                    foreach (CustomAssembly ca in customAssemblyMap.Values)
                    {
                        // Matches by exact, case-sensitive string equality with the first entry
                        // found, then resolves it under the current runtime user name; an empty or
                        // unmatched full name returns null.
                        if (ca.FullName == fullName)
                        {
                            assembly = this.GetAssembly(ca.AssemblyName, IDORuntime.Context.UserName, forReflection);
                            break;
                        }//if
                    }//foreach
                }//lock
            }//if

            return assembly;
        }

        public Assembly GetAssembly(string assemblyName, string userName, bool forReflection)
        {
            lock (customAssemblyMapLock)
            {
                Assembly assembly = null;
                CustomAssembly custAssembly = null;
                // An unknown assembly name leaves custAssembly null, so the method returns null.
                if (customAssemblyMap.ContainsKey(assemblyName))
                {
                    custAssembly = this.customAssemblyMap[assemblyName];
                }

                if (custAssembly != null)
                {
                    int developmentFlag = 0;

                    // The lock check ignores case, so a user whose name differs only in case from
                    // LockedBy still gets flag 1 and the development copy.
                    if (custAssembly.IsLockedBy(userName))
                        developmentFlag = 1;

                    // The reflection path first tries to load by name; only FileNotFoundException
                    // falls back to the database image for the same flag. Any other exception
                    // propagates to the caller.
                    if (forReflection)
                    {
                        try
                        {
                            assembly = ReflectionOnly.Load(assemblyName);
                        }
                        catch (FileNotFoundException)
                        {
                            // Pull a binary representation from the DB
                            byte[] assemblyImage = null;
                            byte[] debugSymbols = null;
                            this.QueryAssemblyImage(assemblyName, developmentFlag, out assemblyImage, out debugSymbols);
                            if (assemblyImage != null)
                            {
                                assembly = ReflectionOnly.Load(assemblyImage);
                            }
                        }
                    }
                    else
                    {
                        if (developmentFlag == 0)
                        {
                            // If the load finds no image anywhere, ProductionAssembly stays null,
                            // null is returned, and the next call tries the load again.
                            if (custAssembly.ProductionAssembly == null)
                            {
                                this.LoadExtensionClassAssembly(custAssembly, 0);
                            }

                            assembly = custAssembly.ProductionAssembly;
                        }
                        else
                        {
                            // Same lazy pattern as the production branch, but it fills the
                            // development slot using flag 1.
                            if (custAssembly.DevelopmentAssembly == null)
                            {
                                this.LoadExtensionClassAssembly(custAssembly, 1);
                            }

                            assembly = custAssembly.DevelopmentAssembly;
                        }
                    }
                }

                return assembly;
            }//lock
        }

        /// <summary>
        /// Drops every entry together with its cached assemblies; Initialize must run again before
        /// any lookup can succeed.
        /// </summary>
        public void Clear()
        {
            lock (customAssemblyMapLock)
            {
                this.customAssemblyMap.Clear();
            }
        }

        private void LoadExtensionClassAssembly(CustomAssembly custAssembly, int developmentFlag)
        {
            // A local file takes precedence over the database and is used for both flags, so with
            // a local file present, production and development load the same bytes.
            string localPath = this.GetLocalExtensionClassAssemblyPath(custAssembly.FileName);
            byte[] assemblyImage = null;
            byte[] debugSymbols = null;

            if (File.Exists(localPath))
            {
                IDORuntime.Log(LogMessageTypes.Information, "Loading local extension class assembly [{0}] in {1}", localPath, IDORuntime.ConfigurationName);
                assemblyImage = File.ReadAllBytes(localPath);

                // Load the debug symbols
                string pdbFile = Path.ChangeExtension(localPath, ".pdb");
                // Symbols are optional; without a sibling .pdb the assembly is loaded from the
                // image alone.
                if (File.Exists(pdbFile))
                {
                    debugSymbols = File.ReadAllBytes(pdbFile);
                }
            }
            else
            {
                // Pull a binary representation from the DB
                this.QueryAssemblyImage(custAssembly.AssemblyName, developmentFlag, out assemblyImage, out debugSymbols);
                // Logging happens only when the database actually returned an image.
                if (assemblyImage != null)
                {
                    IDORuntime.Log(LogMessageTypes.Information,
                        "Loading {2} extension class assembly {0} in {1}",
                        custAssembly.AssemblyName,
                        IDORuntime.ConfigurationName,
                        developmentFlag == 0 ? "production" : "development");
                }
            }

            // When neither source yields an image, neither slot is set.
            if (assemblyImage != null)
            {
                if (developmentFlag == 0)
                {
                    custAssembly.LoadProductionAssembly(assemblyImage, debugSymbols);
                }
                else
                {
                    custAssembly.LoadDevelopmentAssembly(assemblyImage, debugSymbols);
                }
            }
        }

        /// <summary>
        /// Builds the path from the executing assembly's directory, then idoxca, then the
        /// configuration name, then the file name. For example, file name Custom gives
        /// &lt;dir&gt;/idoxca/&lt;configuration&gt;/Custom.dll, while Custom.dll is kept as it is.
        /// </summary>
        private string GetLocalExtensionClassAssemblyPath(string fileName)
        {
            string path = Assembly.GetExecutingAssembly().Location;
            string result = Path.Combine(Path.GetDirectoryName(path), "idoxca");
            result = Path.Combine(result, IDORuntime.ConfigurationName);
            result = Path.Combine(result, fileName);
            // Only a name without any extension gets .dll appended.
            if (Path.GetExtension(result) == string.Empty)
                result += ".dll";

            return result;
        }

        /// <summary>
        /// Reads only the first row returned. Column 4 holds the image and column 5 the symbols; a
        /// null image leaves both outputs null, so symbols are returned only together with an
        /// image.
        /// </summary>
        private void QueryAssemblyImage(string assemblyName, int? developmentFlag, out byte[] assemblyImage, out byte[] debugSymbols)
        {
            assemblyImage = null;
            debugSymbols = null;

            using (SqlDb.CreateSuppressTransactionScope())
            {
                // Check to see if the database extension exists.  If not, return null.
                using (MetaDataReader mdReader = mdProvider.GetCustomAssemblyReader(assemblyName, developmentFlag, true))
                {
                    IDataReader reader = mdReader.DataReader;
                    if (reader.Read())
                    {
                        if (!reader.IsDBNull(4))
                        {
                            assemblyImage = (byte[])reader.GetValue(4);
                            debugSymbols = null;

                            // Always load debug symbols if available
                            if (!reader.IsDBNull(5))
                            {
                                debugSymbols = (byte[])reader.GetValue(5);
                            }
                        }
                    }
                }//using
            }//using
        }
    }

    // Summary:
    //     Contains the information for an extension class.
    internal class CustomAssembly
    {
        // Keep information about the base file
        private string assemblyName;
        /// <summary>
        /// Compared against the caller's full name in GetAssemblyByFullName.
        /// </summary>
        private string fullName;
        /// <summary>
        /// Production and development copies are cached separately, so users holding the lock and
        /// all other users can run different builds at the same time.
        /// </summary>
        private Assembly prodAssembly;
        private Assembly devAssembly;
        private string lockedBy = string.Empty;
        private string fileName = string.Empty;
        private string fileReference = string.Empty;

        // Summary:
        //     Constructor.
        //
        // Parameters:
        //   assemblyName:
        //     The name of the extension class assembly.
        //
        //   fullName:
        //     The fully qualified name of the extension class assembly.
        //
        //   lockedBy:
        //     A reference to the developer who has locked the extension class assembly.
        //
        //   fileName:
        //     The filename of the extension class assembly as it exists on the file
        //     system.
        public CustomAssembly(string assemblyName, string fullName, string lockedBy, string fileName)
        {
            this.assemblyName = assemblyName;
            this.fullName = fullName;
            this.lockedBy = lockedBy;
            this.fileName = fileName;
        }

        // Summary:
        //     Gets the name of the extension class assembly
        public string AssemblyName
        {
            get
            {
                return assemblyName;
            }
        }

        // Summary:
        //     Gets the fully qualified name of the extension class assembly
        public string FullName
        {
            get
            {
                return fullName;
            }
        }

        // Summary:
        //     Gets the assembly object reference
        public Assembly ProductionAssembly
        {
            get
            {
                return prodAssembly;
            }
        }
        /// <summary>
        /// Development copy, loaded only for the user who holds the lock.
        /// </summary>
        public Assembly DevelopmentAssembly
        {
            get
            {
                return devAssembly;
            }
        }

        // Summary:
        //     Gets a reference to the developer who has locked this assembly.
        public string LockedBy
        {
            get
            {
                return lockedBy;
            }
        }

        // Summary:
        //     Gets the file name for the extension class assembly when it is serialized
        //     to disk.
        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        // Summary:
        //     Loads the assembly into memory.
        //
        // Parameters:
        //   buffer:
        //     A byte array containing the extension class.
        public void LoadProductionAssembly(byte[] buffer, byte[] debugSymbols)
        {
            // With symbols, the Assembly.Load overload that takes both byte arrays is used so the
            // symbols load together with the image.
            if (debugSymbols == null)
                this.prodAssembly = Assembly.Load(buffer);
            else
                this.prodAssembly = Assembly.Load(buffer, debugSymbols);
        }
        public void LoadDevelopmentAssembly(byte[] buffer, byte[] debugSymbols)
        {
            if (debugSymbols == null)
                this.devAssembly = Assembly.Load(buffer);
            else
                this.devAssembly = Assembly.Load(buffer, debugSymbols);
        }

        // Summary:
        //     Sets the assembly object reference.
        public void SetProductionAssembly(Assembly assembly)
        {
            // Replaces the cached production assembly directly, without reading any bytes.
            this.prodAssembly = assembly;
        }
        /// <summary>
        /// Replaces the cached development assembly directly, without reading any bytes.
        /// </summary>
        public void SetDevelopmentAssembly(Assembly assembly)
        {
            this.devAssembly = assembly;
        }

        // Summary:
        //     Returns a boolean value indicating if the custom assembly is locked by the
        //     user specified.
        //
        // Parameters:
        //   userName:
        //     The user name to retrieve information for.
        //
        // Returns:
        //     Return true if the user has a lock on the assembly, false otherwise.
        public bool IsLockedBy(string userName)
        {
            bool result = false;

            // An empty lockedBy never matches, not even an empty userName. The comparison ignores
            // case, so a lockedBy of ABC against a userName of abc returns true.
            if (!string.IsNullOrEmpty(lockedBy))
            {
                result = string.Compare(this.lockedBy, userName, true) == 0;
            }

            return result;
        }
    }
}
