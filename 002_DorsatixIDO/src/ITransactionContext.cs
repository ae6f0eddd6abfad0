/*
 * Lets a transaction scope hand out the AppDB that its work runs on.
 */
using Dorsatix.IDO.DataAccess;
namespace Dorsatix.IDO
{
    #region ITransactionContext interface
    public interface ITransactionContext
    {
        AppDB GetAppDB();
    }
    #endregion ITransactionContext interface

}
