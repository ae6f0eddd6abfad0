// Stand-in for the application server's licence service. No licence can be installed here, so it
// refuses everything: no user is licensed for any object and the licence is not valid.
using System;
using Dorsatix.IDO;
using Dorsatix.IDO.Protocol;

namespace AppServer
{
    public class LicenseService : ILicenseInfo
    {
        public LicenseModel LicenseModel { get { return LicenseModel.NamedUser; } }
        public bool LicenseValid { get { return false; } }
        public string LicenseFailureReason { get { return "No licence is installed: the licence server is not available."; } }
        public bool IsConcurrentLoginLicensing { get { return false; } }
        public bool Unlimited { get { return false; } }
        public int LicenseVersion { get { return 0; } }

        public bool IntranetLicensing { get { return false; } }
        public string Site { get { return string.Empty; } }
        public string MasterSite { get { return string.Empty; } }
        public string MasterLinkedServer { get { return string.Empty; } }
        public string MasterAppDBName { get { return string.Empty; } }

        /// <summary>
        /// Refuses any licence: returns 1 and appends the reason.
        /// </summary>
        public int ApplyLicense(string encryptedLicense, ref string errorMessage)
        {
            errorMessage = (errorMessage ?? string.Empty) + LicenseFailureReason;
            return 1;
        }

        public bool IsModuleLicensed(string module) { return false; }
        public void InitializeLicensing() { }
        public string[] GetLicenseOptionList() { return new string[0]; }
        public string GetLicenseOption(string option) { return null; }
        public string[] GetLicensedModules() { return new string[0]; }
        public string[] GetModuleLicensingOptionList(string module) { return new string[0]; }
        public string GetModuleLicensingOption(string module, string option) { return null; }
        public bool IsLicenseOptionComplex(string option) { return false; }
        public LicenseComplexValue[] GetLicenseOptionComplex(string option) { return new LicenseComplexValue[0]; }
        public bool IsUserLicensedForObject(string userName, LicensedObjectType objectType, string objectName, MGSessionType sessionType) { return false; }
        public bool IsUserLicensedForObject(string userName, LicensedObjectType objectType, string objectName) { return false; }
        public bool IsUserLicensedForModule(string userName, string[] moduleArray) { return false; }

        public bool ConvertLicenseDate(string dateString, out DateTime result)
        {
            return DateTime.TryParse(dateString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
        }
    }
}
