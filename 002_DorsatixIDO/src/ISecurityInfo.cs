/*
 * Declares privilege lookups by user name: one for a secured object named by one or two names, and
 * one that returns the per-component privileges of a form as an array.
 */
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Cache;
using Dorsatix.Core.Common.Utility;
using Dorsatix.IDO.DataAccess;
using System.Xml.XPath;

using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO
{
    #region ISecurityInfo interface
    public interface ISecurityInfo
    {
        ObjectPrivileges GetUserPrivileges(string userName, SecuredObjectType objectType, string objectName1, string objectName2);
        FormComponentPrivileges[] GetFormComponentPrivileges(string userName, string form);
    }
    #endregion ISecurityInfo interface
}
