/*
 * Stores a compiled extension assembly and its optional debug symbols in the application database.
 * When a lock owner is given, it also binds each extension class to its IDO row and records the
 * class's methods. ImportAssembly reads the assembly's metadata, rejects images without a name,
 * then runs the assembly upsert and the per-class updates in one transaction, so either all rows
 * change or none do. The lockedBy value chosen per call drives @lockBy (DBNull when empty) and
 * DevelopmentFlag (1 with an owner, 0 without) in every command. A static handler lets
 * reflection-only loading find dependent assemblies.
 */
using System;
using Dorsatix.Core.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Transactions;
using System.Reflection;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
namespace Dorsatix.IDO
{
    public class ExtensionClassAssemblyManager
    {
        /// <summary>
        /// Updates the row for this assembly name, development flag and lock owner, and inserts one
        /// when no row matched. ISNULL on both sides makes a null lock owner match a stored null or
        /// empty owner.
        /// </summary>
        private const string ASSEMBLY_IMPORT_COMMAND = @"UPDATE [ido].[CustomAssembly] SET [FileName] = @fileName, [AssemblyImage] = @asmImage, [AssemblySymbols] = @debugSymbols, [FullName] = @fullName WHERE [AssemblyName] = @asmName AND [DevelopmentFlag] = @devFlag AND ISNULL([LockBy],'') = ISNULL(@lockBy,'') 
IF @@ROWCOUNT = 0 
   INSERT [ido].[CustomAssembly] ([AssemblyName], [FileName], [LockBy], [DevelopmentFlag], [AssemblyImage], [AssemblySymbols], [FullName] )    VALUES (@asmName, @fileName, @lockBy, @devFlag, @asmImage, @debugSymbols, @fullName)";

        private const string UPDATE_EXTENSION_CLASS_ASSOCIATION_CMD = @"UPDATE [ido].[Collections] SET [CustomAssemblyName] = @asmName, [ExtClassNamespace] = @clsNamespace, [ExtClassName] = @clsName WHERE [CollectionName] = @idoName AND [DevelopmentFlag] = @devFlag AND ISNULL([LockBy],'') = ISNULL(@lockBy,'')";

        /// <summary>
        /// Upsert keyed by collection, method name and development flag only; the lock owner is not
        /// part of the match.
        /// </summary>
        private const string UPDATE_EXTENSION_CLASS_METHODS_CMD = @"UPDATE [ido].[Methods] SET [MethodType] = @methodType, [TxnFlag] = @txnFlag 
WHERE [CollectionName] = @idoName AND [MethodName] = @methodName AND [DevelopmentFlag] = @devFlag 
IF @@ROWCOUNT = 0 
   INSERT [ido].[Methods] ([CollectionName], [MethodName], [MethodType], [TxnFlag], [DevelopmentFlag])    VALUES (@idoName, @methodName, @methodType, @txnFlag, @devFlag)";

        /// <summary>
        /// Returns 1 when a collection row exists for the name under the same development flag and
        /// lock owner.
        /// </summary>
        private const string IDO_CHECKOUT_QUERY = @"SELECT 1 FROM [ido].[Collections] WHERE [CollectionName] = @idoName   AND [DevelopmentFlag] = @devFlag   AND ISNULL([LockBy],'') = ISNULL(@lockBy,'')";

        private Dorsatix.Core.Configuration.Configuration targetConfig = null;
        private string assemblyPath = string.Empty;
        /// <summary>
        /// Set on every ImportAssembly call before any command is built. LockedBy and
        /// DevelopmentFlag read it, so the helpers must not run before it is assigned.
        /// </summary>
        private string lockedBy = string.Empty;

        public ExtensionClassAssemblyManager(Dorsatix.Core.Configuration.Configuration configuration)
        {
            this.targetConfig = configuration;
        }

        /// <summary>
        /// Runs once, before first use of the type, so the resolve handler is attached before any
        /// metadata load can need it.
        /// </summary>
        static ExtensionClassAssemblyManager()
        {
            System.AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(HandleReflectionOnlyAssemblyResolve);
        }

        public void ImportAssembly(byte[] asmImage, byte[] debugSymbols)
        {
            ImportAssembly(asmImage, debugSymbols, null);
        }

        /// <summary>
        /// Opens its own admin AppDB and disposes it after the import.
        /// </summary>
        public void ImportAssembly(byte[] asmImage, byte[] debugSymbols, string lockedBy)
        {
            using (var db = this.CreateAppDB())
            {
                this.ImportAssembly(db, asmImage, debugSymbols, lockedBy);
            }
        }

        public void ImportAssembly(AppDB db, byte[] asmImage, byte[] debugSymbols, string lockedBy)
        {
            // A null result or an empty Name means the image lacks the metadata the importer
            // needs, and the import stops with an ApplicationException.
            var asmMetadata = ExtensionAssemblyMetadata.LoadMetadata(asmImage);
            this.lockedBy = lockedBy;

            if (asmMetadata == null || asmMetadata.Name.Length == 0)
            {
                string msg = string.Format("{0} is not a valid IDO extension class assembly.  IDOExtensionClassAssembly attribute not found.",
                     asmMetadata == null ? assemblyPath : asmMetadata.AssemblyName.Name);
                throw new ApplicationException(msg);
            }

            // TransactionScopeOption.Required joins an existing ambient transaction or starts a
            // new one.
            using (TransactionScope txn = db.CreateTransactionScope(TransactionScopeOption.Required))
            {

                this.ExecuteAssemblyImportCmd(db, asmMetadata.Name, asmImage, debugSymbols, asmMetadata.AssemblyName);

                // Without a lock owner only the assembly row is written; class associations and
                // method rows are left as they are.
                if (!String.IsNullOrEmpty(lockedBy))
                {
                    foreach (ExtensionClassMetadata clsMetadata in asmMetadata.Classes)
                    {
                        this.ExecuteUpdateExtensionClassAssociation(db, asmMetadata.Name, clsMetadata);
                        this.UpdateExtensionClassMethodMetadata(db, clsMetadata);
                    }
                }
                
                // Reached only if every command succeeded. An exception skips it, and disposing
                // the uncompleted scope rolls back all writes.
                txn.Complete();
            }            
        }

        /// <summary>
        /// Returning null tells the runtime the dependency could not be resolved; the failure is
        /// logged as a support warning rather than thrown.
        /// </summary>
        private static Assembly HandleReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly refAssembly = null;

            try
            {
                refAssembly = ReflectionOnly.Load(args.Name);
            }
            catch (Exception e)
            {
                IDORuntime.Log(LogMessageTypes.SupportWarning,
                    "Failed to resolve reflection only assembly {0}: {1}", args.Name, e.Message);
            }

            return refAssembly;
        }

        private void UpdateExtensionClassMethodMetadata(AppDB db, ExtensionClassMetadata clsMetadata)
        {
            // Parameters are created once and only their values are reset per method, so one
            // command serves the whole loop.
            SqlCommand cmd = db.Connection.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = UPDATE_EXTENSION_CLASS_METHODS_CMD;

            cmd.Parameters.Add("@idoName", SqlDbType.NVarChar, 80);
            cmd.Parameters["@idoName"].Value = clsMetadata.IDOName;

            cmd.Parameters.Add("@devFlag", System.Data.SqlDbType.Int);
            cmd.Parameters["@devFlag"].Value = this.DevelopmentFlag;

            cmd.Parameters.Add("@methodName", SqlDbType.NVarChar, DBColumnLength.MethodName);
            cmd.Parameters.Add("@methodType", System.Data.SqlDbType.Int);
            cmd.Parameters.Add("@txnFlag", System.Data.SqlDbType.SmallInt);

            foreach (ExtensionClassMethodMetadata methodMetadata in clsMetadata.Methods)
            {
                // Flags map to columns this way: no flags gives ExtFunction and 0, while
                // CustomLoad together with RequiresTransaction gives ExtCustomLoad and 1.
                MethodType methodType = MethodType.ExtFunction;
                short txnFlag = 0;

                if ((methodMetadata.Flags & MethodFlags.CustomLoad) == MethodFlags.CustomLoad)
                {
                    methodType = MethodType.ExtCustomLoad;
                }

                if ((methodMetadata.Flags & MethodFlags.RequiresTransaction) == MethodFlags.RequiresTransaction)
                {
                    txnFlag = 1;
                }

                cmd.Parameters["@methodName"].Value = methodMetadata.MethodName;
                cmd.Parameters["@methodType"].Value = (int) methodType;
                cmd.Parameters["@txnFlag"].Value = txnFlag;

                cmd.ExecuteNonQuery();
        
            }
        }

        private void ExecuteUpdateExtensionClassAssociation(AppDB db, string asmName, ExtensionClassMetadata clsMetadata)
        {
            SqlCommand cmd = db.Connection.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = UPDATE_EXTENSION_CLASS_ASSOCIATION_CMD;

            cmd.Parameters.Add("@asmName", System.Data.SqlDbType.NVarChar, DBColumnLength.AssemblyName);
            cmd.Parameters["@asmName"].Value = asmName;

            cmd.Parameters.Add("@clsNamespace", System.Data.SqlDbType.NVarChar, DBColumnLength.ClassNamespace);
            cmd.Parameters["@clsNamespace"].Value = clsMetadata.ClassNamespace;

            cmd.Parameters.Add("@clsName", System.Data.SqlDbType.NVarChar, DBColumnLength.ClassName);
            cmd.Parameters["@clsName"].Value = clsMetadata.ClassName;

            cmd.Parameters.Add("@idoName", System.Data.SqlDbType.NVarChar, 80);
            cmd.Parameters["@idoName"].Value = clsMetadata.IDOName;

            cmd.Parameters.Add("@lockBy", System.Data.SqlDbType.NVarChar, DBColumnLength.UserName);
            cmd.Parameters["@lockBy"].Value = this.LockedBy;

            cmd.Parameters.Add("@devFlag", System.Data.SqlDbType.Int);
            cmd.Parameters["@devFlag"].Value = this.DevelopmentFlag;

            // Zero rows means no collection row matched the IDO name, development flag and lock
            // owner. The exception then rolls back the whole import.
            int rowsUpdated = cmd.ExecuteNonQuery();
            if (rowsUpdated == 0)
            {
                string msg, reason;
                if (this.DevelopmentFlag == 0)
                {
                    reason = "IDO does not exist or it is checked out.";
                }
                else
                {
                    reason = "IDO does not exist or it is checked out by another user.";
                }

                msg = string.Format("Failed to associate {0} class with the {1} IDO.  {2}", 
                    clsMetadata.ClassName, clsMetadata.IDOName, reason);

                throw new MGException(msg);
            }
        }

        private void ExecuteAssemblyImportCmd(AppDB db, string asmName, byte[] asmImage, byte[] debugSymbols, AssemblyName fullName)
        {
            SqlCommand cmd = db.Connection.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = ASSEMBLY_IMPORT_COMMAND;
            

            cmd.Parameters.Add("@asmName", System.Data.SqlDbType.NVarChar, DBColumnLength.AssemblyName);
            cmd.Parameters["@asmName"].Value = asmName;

            cmd.Parameters.Add("@fileName", System.Data.SqlDbType.NVarChar, DBColumnLength.AssemblyFileName);
            // @fileName gets the simple assembly name and @fullName the full display name with
            // version, culture and public key token. asmName is the name taken from the extension
            // metadata.
            cmd.Parameters["@fileName"].Value = fullName.Name;

            cmd.Parameters.Add("@fullName", System.Data.SqlDbType.NVarChar, DBColumnLength.AssemblyFullName);
            cmd.Parameters["@fullName"].Value = fullName.ToString();

            cmd.Parameters.Add("@lockBy", System.Data.SqlDbType.NVarChar, DBColumnLength.UserName);
            cmd.Parameters["@lockBy"].Value = this.LockedBy;

            cmd.Parameters.Add("@devFlag", System.Data.SqlDbType.Int);
            cmd.Parameters["@devFlag"].Value = this.DevelopmentFlag;

            cmd.Parameters.Add("@asmImage", System.Data.SqlDbType.Image);
            cmd.Parameters["@asmImage"].Value = asmImage;

            cmd.Parameters.Add("@debugSymbols", System.Data.SqlDbType.Image);
            // Symbols are optional; a null array is stored as SQL NULL.
            if (debugSymbols == null)
            {
                cmd.Parameters["@debugSymbols"].Value = DBNull.Value;
            }
            else
            {
                cmd.Parameters["@debugSymbols"].Value = debugSymbols;
            }

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Uses a separate AppDB and the current lockedBy and DevelopmentFlag; returns true when
        /// the query yields a non-null value.
        /// </summary>
        private bool CheckIDOExists(string idoName)
        {
            object returnValue;

            using (var db = CreateAppDB())
            {
                SqlCommand cmd = db.Connection.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = IDO_CHECKOUT_QUERY;
                
                cmd.Parameters.Add("@idoName", SqlDbType.NVarChar, 80);
                cmd.Parameters["@idoName"].Value = idoName;

                cmd.Parameters.Add("@lockBy", SqlDbType.NVarChar, DBColumnLength.UserName);
                cmd.Parameters["@lockBy"].Value = this.LockedBy;

                cmd.Parameters.Add("@devFlag", System.Data.SqlDbType.Int);
                cmd.Parameters["@devFlag"].Value = this.DevelopmentFlag;

                returnValue = cmd.ExecuteScalar();
            }

            return returnValue != null && returnValue != DBNull.Value;
        }


        /// <summary>
        /// Every AppDB here uses the configuration's admin connection profile.
        /// </summary>
        public AppDB CreateAppDB()
        {
            return new AppDB(targetConfig.GetAppConnection(ConnectionProfileType.Admin));
        }

        /// <summary>
        /// Object-typed so it can yield DBNull.Value, which ADO.NET sends as SQL NULL.
        /// </summary>
        private Object LockedBy
        {
            get
            {
                if (!String.IsNullOrEmpty(this.lockedBy))
                {
                    return this.lockedBy;
                }

                return DBNull.Value;
            }
        }

        /// <summary>
        /// Any non-empty lock owner gives 1; null or empty gives 0.
        /// </summary>
        private int DevelopmentFlag
        {
            get
            {
                if (!String.IsNullOrEmpty(this.lockedBy))
                {
                    return 1;
                }

                return 0;
            }
        }
    }
}
