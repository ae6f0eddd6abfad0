/*
 * Tracks one IDO name in the version map. It holds the inheritance setting, replace setting and
 * lock owner from the IDO list, whether production and development rows exist, and the production
 * and development definitions once they are loaded. A null definition field means that version is
 * not loaded yet. The loader fills Production or Development and checks ProductionVersionLoaded or
 * DevelopmentVersionLoaded to reuse them.
 */
using System;
using Dorsatix.Core;
using Dorsatix.Core.Common;
using Dorsatix.Core.DataAccess;

namespace Dorsatix.IDO.Metadata
{
    internal class IDOVersionInfo
    {
        #region Instance Fields

        private bool replacesFlag;
        private bool isDynamicIDO;

        private string name = string.Empty;
        private string lockedBy = string.Empty;
        private string inheritsFrom = string.Empty;
        private string replacedBy = string.Empty;

        #endregion

        #region Public Fields

        /// <summary>
        /// The two existence flags are set by IDOVersionInfoMap.Initialize from each row's
        /// development flag, while Production and Development are filled on demand by the
        /// definition collection.
        /// </summary>
        public bool ProductionVersionExists;
        public bool DevelopmentVersionExists;
        public IIDOMetadataInternal Production;
        public IIDOMetadataInternal Development;

        #endregion

        #region Public Methods

        public IDOVersionInfo(string idoName, string inheritsFrom, bool replace, string lockedBy)
        {
            this.name = idoName;
            this.inheritsFrom = inheritsFrom;
            this.replacesFlag = replace;
            this.lockedBy        = lockedBy;
        }

        /// <summary>
        /// A dynamic entry keeps empty InheritsFrom, LockedBy and ReplacedBy values and a false
        /// ReplaceFlag.
        /// </summary>
        public IDOVersionInfo(string dynamicIDOName)
        {
            this.name = dynamicIDOName;
            this.isDynamicIDO = true;
        }

        /// <summary>
        /// Compares LockedBy with userID ignoring case, so for an unlocked entry an empty userID
        /// also matches.
        /// </summary>
        public bool IsLockedBy(string userID)
        {
            return (string.Compare(this.LockedBy, userID, true) == 0);
        }

        public override string ToString()
        {
            return this.Name;
        }

        #endregion

        #region Public Properties

        public string Name
        {
            get { return name; }
        }

        public string InheritsFrom
        {
            get { return inheritsFrom; }
        }

        public bool ReplaceFlag
        {
            get { return replacesFlag; }
        }

        public bool ProductionVersionLoaded
        {
            get { return (this.Production != null); }
        }

        public bool DevelopmentVersionLoaded
        {
            get { return (this.Development != null); }
        }

        public bool IsLocked
        {
            get { return (!String.IsNullOrEmpty(this.LockedBy)); }
        }

        public string LockedBy
        {
            get { return lockedBy; }
        }

        public bool IsDynamicIDO
        {
            get { return isDynamicIDO; }
        }

        /// <summary>
        /// Set by IDOVersionInfoMap.ResolveInheritance to the most derived IDO that replaces this
        /// one; an empty value means none.
        /// </summary>
        public string ReplacedBy
        {
            get { return replacedBy; }
            set { replacedBy = value; }
        }

        #endregion

    }
}
