/*
 * Holds the method flag bits and the invoker contract. The invoker has settable Parameters and
 * IdoDef, an Invoke method with no arguments that returns a MethodResult, and is IDisposable.
 */
using System;
using System.Data.SqlClient;

using Dorsatix.IDO;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.ObjectModel;
using Dorsatix.IDO.ObjectModel.Util;
using Dorsatix.IDO.Protocol;

using Dorsatix.Core.Common;

namespace Dorsatix.IDO
{
    #region MethodFlags enum
    /// <summary>
    /// The bits combine, so a custom load that requires a transaction is 3.
    /// </summary>
    [Flags]
    public enum MethodFlags
    {
        None = 0,
        CustomLoad = 1,
        RequiresTransaction = 2,
    }
    #endregion MethodFlags enum

    #region IMethodInvoker interface
    public interface IMethodInvoker : IDisposable
    {
        MethodResult Invoke();
        InvokeParameterList Parameters { get; set; }
        IIDOMetadata IdoDef { get; set; }
    }
    #endregion IMethodInvoker interface
}
