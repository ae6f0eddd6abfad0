/*
 * Declares what an extension class works with: who the current call runs for, a base class for
 * intrinsic IDO event names, and the IDO requests it can issue through its context. LoadCollection
 * and Invoke accept either separate arguments or a prebuilt request-data object, while
 * UpdateCollection takes only the request-data form.
 */
namespace Dorsatix.IDO
{
    /// <summary>
    /// Who the current call runs for.
    /// </summary>
    public interface IRuntimeContextBase
    {
        string UserName { get; }
        string[] UserGroups { get; }
    }

    /// <summary>
    /// Base of the intrinsic IDO event names.
    /// </summary>
    public class IntrinsicIDOEventBase
    {
        /// <summary>
        /// Being protected, the constructor lets only derived classes create instances of this
        /// base.
        /// </summary>
        protected IntrinsicIDOEventBase()
        {
        }
    }

    /// <summary>
    /// The IDO requests an extension class can make through its context.
    /// </summary>
    public interface IIDOCommands
    {
        Dorsatix.IDO.Protocol.GetPropertyInfoResponseData GetPropertyInfo(string idoName);
        Dorsatix.IDO.Protocol.GetPropertyInfoResponseData GetPropertyInfo(string idoName, bool includeClassNotesFlag);
        string[] GetIDONames();
        Dorsatix.IDO.Protocol.LoadCollectionResponseData LoadCollection(string idoName, string propertyList, string filter, string orderBy, int recordCap);
        Dorsatix.IDO.Protocol.LoadCollectionResponseData LoadCollection(string idoName, Dorsatix.IDO.Protocol.PropertyList propertyList, string filter, string orderBy, int recordCap);
        Dorsatix.IDO.Protocol.LoadCollectionResponseData LoadCollection(Dorsatix.IDO.Protocol.LoadCollectionRequestData requestData);
        Dorsatix.IDO.Protocol.UpdateCollectionResponseData UpdateCollection(Dorsatix.IDO.Protocol.UpdateCollectionRequestData requestData);
        /// <summary>
        /// The params array carries the method's arguments in order; the other overload takes a
        /// prebuilt request instead.
        /// </summary>
        Dorsatix.IDO.Protocol.InvokeResponseData Invoke(string idoName, string methodName, params object[] parameters);
        Dorsatix.IDO.Protocol.InvokeResponseData Invoke(Dorsatix.IDO.Protocol.InvokeRequestData requestData);
    }
}
