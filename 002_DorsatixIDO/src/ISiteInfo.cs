/*
 * Read-only site facts: whether intranet licensing is on, this site's name, and how to reach its
 * master site.
 */
namespace Dorsatix.IDO
{
    #region ISiteInfo interface
    public interface ISiteInfo
    {
        bool IntranetLicensing { get; }
        string Site { get; }
        string MasterSite { get; }
        string MasterLinkedServer { get; }
        string MasterAppDBName { get; }
    }
    #endregion ISiteInfo interface
}
