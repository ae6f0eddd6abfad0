/*
 * Holds message identifier constants for optimistic-lock, refresh, multi-record save, custom save,
 * base-table update and insert failures. Code refers to them by name instead of repeating the
 * literal strings.
 */
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.Metadata;
using System.Xml.Serialization;

namespace Dorsatix.IDO
{
    /// <summary>
    /// Contains IDO application message and IDO method execution messages
    /// </summary>
    public class IDOMessages
    {
        public const string ErrOptimistLockDelete = "E=FRM_OPTIMISTIC_LOCK_FAIL_DELETE";
        public const string ErrOptimistLockUpdate = "E=FRM_OPTIMISTIC_LOCK_FAIL_UPDATE";
        public const string ErrObjectErrorRefresh = "E=FRM_REFRESH_MULTIPLE_RECORDS";
        public const string ErrInvalidIDOSaveMultRecs = "E=FRM_INVALID_IDO_SAVE_MULTIPLE_RECS";
        public const string ErrCustomSaveMethodFailed = "E_FRM_CUSTOM_SAVE_FAILED";
        public const string ErrBaseTableSaveFailed = "E_FRM_BASE_TABLE_UPDATE_FAILED";
        public const string ErrInsertFailed = "E_FRM_INSERT_FAILED";

        /// <summary>
        /// Private, so the class is never instantiated; only its constants are used.
        /// </summary>
        private IDOMessages()
        {
        }
    }
}
