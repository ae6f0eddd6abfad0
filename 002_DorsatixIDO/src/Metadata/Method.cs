/*
 * Holds metadata for one callable method: its name, fixed at construction, plus description,
 * stored procedure, load/extension/transaction flags, a parameter collection and a list of
 * result-set property names. MethodCollection creates instances while reading metadata and fills
 * the parameter and result-set lists in later passes, so both lists start empty and are created on
 * first access.
 */
using System.Collections.Generic;

namespace Dorsatix.IDO.Metadata
{
    public class Method : MetaDataCacheObject
    {
        #region Public Properties

        public string Name
        {
            get { return methodName; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string StoredProcedure
        {
            get { return storedProcedure; }
            set { storedProcedure = value; }
        }

        public bool IsCustomLoad
        {
            get { return isCustomLoad; }
            set { isCustomLoad = value; }
        }

        public bool IsExtensionClassMethod
        {
            get { return isExtensionClassMethod; }
            set { isExtensionClassMethod = value; }
        }

        public bool UseTransaction
        {
            get { return useTransaction; }
            set { useTransaction = value; }
        }

        /// <summary>
        /// Created on first read; the lock makes concurrent first reads share one collection
        /// instead of each building and returning its own.
        /// </summary>
        public MethodParameterCollection Parameters
        {
            get
            {
                lock (methodParmsLock)
                {
                    if (methodParms == null)
                    {
                        methodParms = new MethodParameterCollection();
                    }
                }

                return methodParms;
            }
        }

        /// <summary>
        /// Created on first read when unset; assigning null through the setter makes the next read
        /// start a fresh empty list.
        /// </summary>
        public List<string> ResultSetProperties
        {
            get
            {
                if (resultSetProperties == null)
                {
                    resultSetProperties = new List<string>();
                }
                return resultSetProperties;
            }
            set { resultSetProperties = value; }
        }

        #endregion

        #region Constructors/Destructor

        public Method(string methodName, MetaDataCacheObject owner)
            : base(owner)
        {
            this.methodName = methodName;
        }

        /// <summary>
        /// Builds an ownerless method with its stored procedure already set; the other string
        /// fields keep their empty defaults.
        /// </summary>
        internal Method(string methodName, string storedProcName)
            : this(methodName, (MetaDataCacheObject)null)
        {
            this.storedProcedure = storedProcName;
        }

        #endregion

        #region Private Fields

        private string methodName;
        private string description = string.Empty;
        private string storedProcedure = string.Empty;
        private bool isCustomLoad = false;
        private bool isExtensionClassMethod = false;
        private bool useTransaction = false;
        private MethodParameterCollection methodParms;
        private List<string> resultSetProperties;

        // lazy locks
        private readonly object methodParmsLock = new object();

        #endregion
    }
}
