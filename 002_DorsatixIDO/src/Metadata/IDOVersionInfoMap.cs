/*
 * Indexes IDOVersionInfo entries by upper-cased IDO name, so lookups ignore letter case.
 * Initialize consumes the IDO list reader, creating one entry per name and marking which versions
 * exist. ResolveInheritance then records, on each replaced base IDO, the IDO that replaces it. The
 * name-list methods leave out dynamic entries and filter by lock owner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Diagnostics;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core;
using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;

namespace Dorsatix.IDO.Metadata
{
    internal class IDOVersionInfoMap
    {
        /// <summary>
        /// Keys are upper-invariant names, written only through the indexer.
        /// </summary>
        private Dictionary<string, IDOVersionInfo> versionInfoCache = new Dictionary<string, IDOVersionInfo>(1024);

        public IDOVersionInfoMap()
        {
        }

        /// <summary>
        /// Several rows may share one name, one per version. The first row for a name creates its
        /// entry from columns 2 to 4. Each row's column 1 marks a production version when it is
        /// null or 0, and a development version otherwise.
        /// </summary>
        public void Initialize(IDataReader reader)
        {
            while(reader.Read())
            {
                int devFlag = 0;
                string idoName = reader.GetString(0);

                IDOVersionInfo info = this[idoName];
                if (info == null)
                {
                    info = this.CreateVersionInfo(reader, idoName);
                    this[idoName] = info;
                }

                if (!reader.IsDBNull(1))
                    devFlag = reader.GetInt32(1);

                if (devFlag == 0)
                    info.ProductionVersionExists = true;
                else
                    info.DevelopmentVersionExists = true;

            }
            // Runs after all rows are read, because a replacing IDO may come before its base.
            this.ResolveInheritance();
            Trace.WriteLine(string.Format(
                "IDOVersionInfoMap.Initialize loaded {0} IDOs", 
                this.versionInfoCache.Count.ToString()));
        }

        public int Count
        {
            get {return this.versionInfoCache.Count;}
        }

        public string[] GetIDONames()
        {
            List<string> nameList = new List<string>();
            foreach(IDOVersionInfo versionInfo in this.versionInfoCache.Values)
            {
                if (!versionInfo.IsDynamicIDO)
                    nameList.Add(versionInfo.Name);
            }
            return nameList.ToArray();
        }
        

        /// <summary>
        /// Includes every non-dynamic IDO that is unlocked or locked by userName, ignoring case. An
        /// IDO locked by someone else is included only when a production version exists.
        /// </summary>
        public string[] GetIDONamesForUser(string userName)
        {
            List<string> nameList = new List<string>();
            foreach(IDOVersionInfo versionInfo in this.versionInfoCache.Values)
            {
                if (!versionInfo.IsDynamicIDO)
                {
                	if ( (0 == TextUtil.CompareNoCaseInv(versionInfo.LockedBy, userName)) ||
                		   (String.IsNullOrEmpty(versionInfo.LockedBy)))
                	{
                		nameList.Add(versionInfo.Name);
                	}
                	else if (versionInfo.ProductionVersionExists)
                	{
                		nameList.Add(versionInfo.Name);
                	}
                }
            }
            return nameList.ToArray();
        }

        public bool Contains(string idoName)
        {
        	return this.versionInfoCache.ContainsKey(idoName.ToUpperInvariant());
        }
        		
        #region Private Methods

        private IDOVersionInfo CreateVersionInfo(IDataReader reader, string idoName)
        {
            string inheritsFrom;
            string lockedBy;
            bool replacesFlag = false;
            lockedBy = MGDataReader.GetValue<string>(reader, 2, string.Empty);
            inheritsFrom = MGDataReader.GetValue<string>(reader, 3, string.Empty);
            // Column 4 is a byte, and any non-zero value sets the replace flag; null columns fall
            // back to an empty string or 0.
            replacesFlag = (MGDataReader.GetValue<byte>(reader, 4, 0) != 0);
            return new IDOVersionInfo(idoName, inheritsFrom, replacesFlag, lockedBy);
        }

        /// <summary>
        /// For each replacing IDO whose ReplacedBy is still empty, marks its base, and any bases
        /// further up that also replace. With C replacing B and B replacing A, both A and B end
        /// with ReplacedBy set to C in either visiting order. Visiting B first sets A to B, and C
        /// later overwrites both; visiting C first sets both, and B is skipped afterwards.
        /// </summary>
        private void ResolveInheritance()
        {
            foreach(IDOVersionInfo info in this.versionInfoCache.Values)
            {
                if (info.ReplaceFlag && (String.IsNullOrEmpty(info.ReplacedBy)))
                {
                    this.SetReplacedBy(info.InheritsFrom, info.Name);
                }
            }
        }

        /// <summary>
        /// Reports through MGException.Throw when the base name is not in the map. It then walks up
        /// the chain for as long as each base also replaces its own base.
        /// </summary>
        private void SetReplacedBy(string baseIDO, string replacedBy)
        {
            IDOVersionInfo info = this[baseIDO];
            if (info == null)
            {
                MGException.Throw(
                    "Error in IDO metadata: base IDO {0} not found for {1} IDO.", 
                    baseIDO, 
                    replacedBy);
            }
            info.ReplacedBy = replacedBy;
            if (info.ReplaceFlag)
            {
                this.SetReplacedBy(info.InheritsFrom, replacedBy);
            
            }
        }
        #endregion


        #region Public Properties

        /// <summary>
        /// The getter returns null for an unknown name, and the setter adds or replaces the entry.
        /// </summary>
        public IDOVersionInfo this[string idoName]
        {
            get 
            {
                IDOVersionInfo info = null;
                string name = idoName.ToUpperInvariant();
                if (this.versionInfoCache.ContainsKey(name))
                {
                    info = this.versionInfoCache[name];
                }
                return info;
            }
            set
            {
                this.versionInfoCache[idoName.ToUpperInvariant()] = value;
            }
        }

        #endregion
    }
}
