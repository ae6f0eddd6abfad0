// Stand-in for the application server's security service: every user holds every right on every
// IDO, and no form component is restricted.
using Dorsatix.IDO;
using Dorsatix.IDO.Protocol;

namespace AppServer
{
    public class SecurityService : ISecurityInfo
    {
        public ObjectPrivileges GetUserPrivileges(string userName, SecuredObjectType objectType, string objectName1, string objectName2)
        {
            return ObjectPrivileges.All;
        }

        public FormComponentPrivileges[] GetFormComponentPrivileges(string userName, string form)
        {
            return new FormComponentPrivileges[0];
        }
    }
}
