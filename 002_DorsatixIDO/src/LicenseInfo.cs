/*
 * Describes the licensing data of a site: the license model, complex option values, and the object
 * kinds a license can cover. A complex option value is a name and a value with named attributes.
 * ILicenseInfo extends ISiteInfo and combines applying a license and checking its validity. It
 * also reads options globally or per module and checks whether a user may use a module or object.
 */
using System;
using System.Security.Cryptography;

using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO
{
    #region LicenseModel enum
    public enum LicenseModel
    {
        /// <summary>
        /// ConcurrentLogin is 0, so an unset LicenseModel field reads as ConcurrentLogin.
        /// </summary>
        ConcurrentLogin = 0,
        NamedUser = 1,
    }
    #endregion LicenseModel enum

    #region LicenseComplexValue struct
    [Serializable]
    public struct LicenseComplexValue
    {
        public string Name;
        public string Value;
        /// <summary>
        /// As a struct field, Attributes starts as null in a default LicenseComplexValue, not as an
        /// empty array.
        /// </summary>
        public LicenseComplexValueAttribute[] Attributes;
    }
    #endregion LicenseComplexValue struct

    #region LicenseComplexValueAttribute struct
    [Serializable]
    public struct LicenseComplexValueAttribute
    {
        public string Name;
        public string Value;
    }
    #endregion LicenseComplexValueAttribute struct

    #region LicensedObjectType enum
    /// <summary>
    /// Stored as a short. The value 1 has no name, so only 0 and 2 map to members.
    /// </summary>
    public enum LicensedObjectType : short
    {
        Form = 0,
        IDO = 2,
    }
    #endregion LicensedObjectType enum

    #region ILicenseInfo interface
    public interface ILicenseInfo : ISiteInfo
    {
        LicenseModel LicenseModel { get; }
        bool LicenseValid { get; }
        string LicenseFailureReason { get; }
        bool IsConcurrentLoginLicensing { get; }
        bool Unlimited { get; }
        int LicenseVersion { get; }

        /// <summary>
        /// Applies a license to the current site
        /// </summary>
        /// <param name="encryptedLicense">The license we want to apply to the current IA</param>
        /// <param name="errorMessage">An optional message that is appended to the license error message in case of failure</param>
        int ApplyLicense(string encryptedLicense, ref string errorMessage);
        bool IsModuleLicensed(string module);
        void InitializeLicensing();        
        string[] GetLicenseOptionList();
        string GetLicenseOption(string option);
        string[] GetLicensedModules();
        string[] GetModuleLicensingOptionList(string module);
        string GetModuleLicensingOption(string module, string option);
        bool IsLicenseOptionComplex(string option);
        LicenseComplexValue[] GetLicenseOptionComplex(string option);
        /// <summary>
        /// The overload without a session type takes the same user, object kind and object name.
        /// </summary>
        bool IsUserLicensedForObject(string userName, LicensedObjectType objectType, string objectName, MGSessionType sessionType);
        bool IsUserLicensedForObject(string userName, LicensedObjectType objectType, string objectName);
        bool IsUserLicensedForModule(string userName, string[] moduleArray);
        /// <summary>
        /// Returns a bool and writes the DateTime through an out parameter, so result is always
        /// assigned, even when the call returns false.
        /// </summary>
        bool ConvertLicenseDate(string dateString, out DateTime result);
    }
    #endregion ILicenseInfo interface
}
