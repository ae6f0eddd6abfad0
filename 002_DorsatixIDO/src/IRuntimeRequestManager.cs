/*
 * Holds the numeric keys of process-level default settings. It also defines the contract for an
 * object that turns session info plus a request header string into an IDORequestResult, drops
 * cached metadata, and looks up suspend info for an IDO event.
 */
using System;
using System.Data.SqlClient;

using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.ObjectModel;
using Dorsatix.IDO.ObjectModel.Util;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;

using Dorsatix.Core.Configuration;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO
{
    #region ProcessDefault enum
    /// <summary>
    /// The values are fixed numbers, not positions. 26 to 29 have no names, so casting a stored 27
    /// gives a value that Enum.IsDefined rejects.
    /// </summary>
    public enum ProcessDefault
    {
        ReportOutputObfuscation = 20,
        ObjectsMetadataLinkage = 21,
        MessageBusOutboundQueue = 22,
        IDOCheckoutDisabled = 23,
        KeepSuccessfulEventStates = 24,
        DeadlockRetryAttempts = 25,
        CollectionReadMode = 30,
        ReportPaperSize = 31,
        LockJobItems = 32,
        ReportOutputDirectory = 33,
        TaskManOptions = 34,
        EnableAuditLogging = 35,
        WinStudioMaxRecordCap = 36,
    }
    #endregion ProcessDefault enum

    #region IRuntimeRequestManager interface
    public interface IRuntimeRequestManager
    {
        IDORequestResult ProcessRequest(RuntimeSessionInfo sessionInfo, string requestHeader);
        void DiscardMetadataCache();
        IDOSuspendInfo GetIDOSuspendEventInfo(string idoEvent, string ido);
    }
    #endregion IRuntimeRequestManager interface
}
