/*
 * Declares the execution vocabulary of the data-access layer: how a command's result is read,
 * which transaction scope a command runs under, and the hooks a command can call before and after
 * loading, updating or invoking. The enums select these options. IExecutionContext runs one
 * command or an array of commands. ICommandContext exposes the virtual IDO and pairs of pre and
 * post event methods.
 */
using System.Data.SqlClient;

using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.ObjectModel;
using Dorsatix.IDO.ObjectModel.Util;
using Dorsatix.IDO.Protocol;
using Dorsatix.Core.Configuration;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.DataAccess;
using Dorsatix.Core.Common.TimeUtils;
using Dorsatix.Core.Common.Cache;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.DataAccess
{   
    #region AppDBExecResult enum
    /// <summary>
    /// NonQuery is value 0, so an unset field of this type reads as NonQuery. In the same way,
    /// TransactionRequired is the default for ExecutionContextType.
    /// </summary>
    public enum AppDBExecResult
    {
        NonQuery,
        DataReader,
        Scalar
    }
    #endregion AppDBExecResult enum
    
    #region ExecutionContextType enum
    public enum ExecutionContextType
    {
        TransactionRequired,
        NewTransactionRequired,
        NewTransactionWithRollback,
        CurrentTransaction,
        NoTransaction
    }

    internal interface IExecutionContext
    {
        void RunCommand(IIDOCommand idoCommand);
        void RunCommands(IIDOCommand[] idoCommands);
    }
    #endregion ExecutionContextType enum

    #region ICommandContext interface
    /// <summary>
    /// Each Pre method returns a response object of the same type that its Post partner receives.
    /// The load and update hooks take an AppDB, but the invoke hooks do not.
    /// </summary>
    internal interface ICommandContext
    {
        IVirtualIDO VirtualIDO { get; }

        LoadCollectionResponseData DoPreLoadCollectionEvents(AppDB db, LoadCollectionRequestData requestData);
        void DoPostLoadCollectionEvents(AppDB db, LoadCollectionRequestData requestData, LoadCollectionResponseData responseData);

        UpdateCollectionResponseData DoPreUpdateCollectionEvents(AppDB db, UpdateCollectionRequestData requestData, UpdateAction actionMask );
        void DoPostUpdateCollectionEvents(AppDB db, UpdateCollectionRequestData requestData, UpdateCollectionResponseData responseData, UpdateAction actionMask);
        IDOUpdateItem DoPreUpdateItemEvents(AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item);
        void DoPostUpdateItemEvents(AppDB db, UpdateCollectionRequestData requestData, IDOUpdateItem item);

        InvokeResponseData DoPreInvokeEvents(InvokeRequestData requestData);
        void DoPostInvokeEvents(InvokeRequestData requestData, InvokeResponseData responseData);
    }
    #endregion ICommandContext interface
}
