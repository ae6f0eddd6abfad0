/*
 * Defines what server code can get from the current session: virtual IDOs created by name, and
 * AppDB connections with default or given ConnectionOptions. It also exposes read-only identity,
 * licensing, security and event settings. Because it extends IRuntimeContextBase, implementers
 * must supply both sets of members.
 */
using System;
using System.Data.SqlClient;

using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.ObjectModel.Util;
using Dorsatix.IDO.Protocol;

using Dorsatix.Core.Configuration;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.TimeUtils;
using Dorsatix.Core.Common.DataAccess;

namespace Dorsatix.IDO
{
    #region IRuntimeContext interface
    public interface IRuntimeContext : IRuntimeContextBase
    {
        IVirtualIDO CreateVirtualIDO(string idoName);
        /// <summary>
        /// This overload takes no ConnectionOptions; use the other overload when options must be
        /// chosen.
        /// </summary>
        AppDB CreateAppDB();
        AppDB CreateAppDB(ConnectionOptions options);
        Guid SessionID { get; }
        decimal UserID { get; }
        string UserDesc { get; }
        string BaseUserName { get; }
        string[] BaseUserGroups { get; }
        string InitiatorName { get; }
        string InitiatorType { get; }
        string Initiator { get; }
        string SourceName { get; }
        string TargetName { get; }
        bool TrustedClient { get; }
        ILicenseInfo LicenseInfo { get; }
        ISecurityInfo SecurityInfo { get; }
        EventSystemSettings EventSystemSettings { get; }
        MGSessionType SessionType { get; }
    }
    #endregion IRuntimeContext interface

}
