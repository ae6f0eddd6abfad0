/*
 * Defines two faces of a virtual IDO. The public face loads, updates and invokes through request
 * and response data. The internal face adds loading and saving with a parent property accessor,
 * and saves deletions separately. IVirtualIDO is IDisposable, so holders should dispose it when
 * done. OperationFlags marks operations such as a suspending save.
 */
using System;

using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.ObjectModel.Util;
using Dorsatix.IDO.Protocol;

using Dorsatix.Core.Common;

namespace Dorsatix.IDO
{
    #region OperationFlags enum
    [Flags]
    internal enum OperationFlags
    {
        None = 0,
        SuspendingSave = 1,
    }
    #endregion OperationFlags enum

    #region IVirtualIDO interface
    public interface IVirtualIDO : IIDOEventSource, IDisposable
    {
        string Name { get; }
        IIDOMetadata IDOMetadata { get; }
        ObjectPrivileges Privileges { get; }
        LoadCollectionResponseData LoadCollection(LoadCollectionRequestData requestData);
        UpdateCollectionResponseData UpdateCollection(UpdateCollectionRequestData requestData);
        InvokeResponseData Invoke(InvokeRequestData requestData);
    }

    /// <summary>
    /// Deleted items and inserted or updated items are saved by separate calls. Only the load and
    /// the insert/update save take a parent property accessor.
    /// </summary>
    internal interface IVirtualIDOInternal
    {
        LoadCollectionResponseData LoadCollection(LoadCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor);
        UpdateCollectionResponseData SaveDeletedItems(UpdateCollectionRequestData requestData);
        UpdateCollectionResponseData SaveInsertedAndUpdatedItems(UpdateCollectionRequestData requestData, IIDOItemPropertyAccessor parentPropertyAccessor);
        void DoSuspendingSaveAndRollBack(UpdateCollectionRequestData requestData);
    }
    #endregion IVirtualIDO interface
}
