/*
 * Holds the per-request runtime state, combining session information with the incoming request. It
 * exposes the user's identity and the request's initiator, source and target. It also creates
 * VirtualIDO instances, checking the license and the user's privileges first unless the session is
 * a trusted client. License and security information are static fields shared by every context, so
 * SetLicenseInfo and SetSecurityInfo must be called before CreateVirtualIDO runs for a session
 * that is not trusted. RuntimeSessionInfo is the serializable session data; setting its UserID
 * also recomputes SuperUser.
 */
using System;
using System.Collections;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;
using Dorsatix.Core.Configuration;
using Dorsatix.EventSystem;

namespace Dorsatix.IDO
{
	internal class RuntimeContext : IRuntimeContext
	{
		/// <summary>
		/// Static, so one value is shared by every context, and the last call to the setter
		/// replaces it for all of them.
		/// </summary>
		static ILicenseInfo licenseInfo;
		static ISecurityInfo securityInfo;

		RuntimeSessionInfo sessionInfo;
		IDORequest request;

		public RuntimeContext(RuntimeSessionInfo sessionInfo, IDORequest request)
		{
			this.sessionInfo = sessionInfo;
			this.request = request;
		}
		public static void SetLicenseInfo(ILicenseInfo licInfo)
		{
			licenseInfo = licInfo;
		}
		public static void SetSecurityInfo(ISecurityInfo secInfo)
		{
			securityInfo = secInfo ;
		}

		public IVirtualIDO CreateVirtualIDO(string idoName)
		{
			MetaDataCache metaCache = IDORuntime.GetMetadataCache();
			IIDOMetadata idoMetadata;
			// Stays Full only when the license and security checks are skipped for a trusted
			// client.
			ObjectPrivileges securityRights = ObjectPrivileges.Full;

			// The IDO definition is looked up for this session's user, so different users may see
			// different definitions.
			idoMetadata = metaCache.IDODefinitions.GetIDODefinition(idoName, this.sessionInfo.UserName);
			if (idoMetadata == null)
				MGException.Throw("{0} is not a valid IDO name", idoName);

			// Trusted clients skip both the license and the security check and get full
			// privileges.
			if (!TrustedClient)
			{
				
				// Validate license first
				securityRights = ValidateLicenseAndSecurity(idoName);
			}
			return new VirtualIDO(idoMetadata, securityRights);
		}
		public AppDB CreateAppDB()
		{
			return new AppDB(IDORuntime.AppConnectionProfile, SessionID);
		}
		public AppDB CreateAppDB(ConnectionOptions options)
		{
			return new AppDB(IDORuntime.AppConnectionProfile, SessionID, options);
		}

		public Guid SessionID
		{
			get	{ return sessionInfo.SessionID ; }
		}
		public string UserName
		{
			get { return sessionInfo.UserName; }
		}
		public decimal UserID
		{
			get { return sessionInfo.UserID; }
		}
		public string UserDesc
		{
			get { return sessionInfo.UserDesc; }
		}
		public string BaseUserName
		{
			get { return sessionInfo.BaseUserName; }
		}
		/// <summary>
		/// Returns the user's groups.
		/// </summary>
		public string[] UserGroups
		{
			get { return sessionInfo.UserGroups; }
		}
		/// <summary>
		/// Returns the base user's groups.
		/// </summary>
		public string[] BaseUserGroups
		{
			get { return sessionInfo.BaseUserGroups; }
		}
		public bool SuperUser
		{
			get { return sessionInfo.SuperUser; }
		}
		public string InitiatorName
		{
			get
			{
				return this.request.InitiatorName;
			}
		}
		public string InitiatorType
		{
			get
			{
				return this.request.InitiatorType;
			}
		}
		public string Initiator
		{
			get
			{
				// Combines the request's initiator type and name into one string.
				return FrameworkEventContext.ConstructInitiator(InitiatorType, InitiatorName);
			}
		}
		public string SourceName
		{
			get
			{
				return this.request.SourceName;
			}
		}
		public string TargetName
		{
			get
			{
				return this.request.TargetName;
			}
		}
		public bool TrustedClient
		{
			get { return this.sessionInfo.TrustedClient; }
		}
		public ILicenseInfo LicenseInfo
		{
			get
			{
				return licenseInfo;
			}
		}
		public ISecurityInfo SecurityInfo
		{
			get
			{
				return securityInfo;
			}
		}

		public EventSystemSettings EventSystemSettings
		{
			get
			{
				return sessionInfo.EventSystemSettings;
			}
		}

		public Dorsatix.IDO.Protocol.MGSessionType SessionType
		{
			get
			{
				return sessionInfo.SessionType;
			}
		}

		private ObjectPrivileges ValidateLicenseAndSecurity(string idoName)
		{
			// Validate license
			ILicenseInfo lic = LicenseInfo;
			ObjectPrivileges securityRights = ObjectPrivileges.None;
			
			// An unlimited license skips the per-user check; the license is checked against
			// BaseUserName, while privileges below are looked up for UserName.
			if ( !lic.Unlimited &&
				 !lic.IsUserLicensedForObject(BaseUserName, LicensedObjectType.IDO, idoName, this.SessionType) )
				MGException.Throw("User is not licensed for {0} IDO", idoName);
			// The super user gets full privileges without consulting SecurityInfo.
			if (this.SuperUser)
				securityRights = ObjectPrivileges.Full;
			else
				securityRights = SecurityInfo.GetUserPrivileges(UserName, SecuredObjectType.IDO, idoName, idoName);

			return securityRights;
		}
	}
	[Serializable]
	public class RuntimeSessionInfo
	{
		string userName = null;
		string baseUserName = null;
		string userDesc = null;
		/// <summary>
		/// decimal.MinValue marks a user ID that has not been set.
		/// </summary>
		decimal userID = decimal.MinValue;
		bool superUser = false;
		public Guid SessionID;

		public bool TrustedClient = false;
		public string[] BaseUserGroups = null;
		public string[] UserGroups = null;
		/// <summary>
		/// Must be assigned before SessionType is read, because that getter reads from this map.
		/// </summary>
		public Hashtable PropertyMap;

		#region public Properties 	
		public string UserName
		{
			get { return this.userName; }
			set { this.userName = value; }
		}
		public string BaseUserName
		{
			get { return this.baseUserName; }
			set { this.baseUserName = value; }
		}
		public decimal UserID
		{
			get { return this.userID; }
			set
			{
				this.userID = value;
				// SuperUser has no setter of its own and is derived here, so it changes only when
				// UserID is assigned.
				this.superUser = (this.userID == ObjectConstants.SuperUserId);
			}
		}
		public string UserDesc
		{
			get { return this.userDesc; }
			set { this.userDesc = value; }
		}
		public bool SuperUser
		{
			get { return this.superUser; }
		}
		
		public EventSystemSettings EventSystemSettings;
		
		public Dorsatix.IDO.Protocol.MGSessionType SessionType
		{
			get
			{
				// When the session-type key is absent, the session type is reported as None.
				if (this.PropertyMap.ContainsKey(PropertyNames.SESSION_TYPE))
					return Dorsatix.IDO.Protocol.MGSessionTypeConverter.FromString((string)this.PropertyMap[PropertyNames.SESSION_TYPE]);
				else
					return Dorsatix.IDO.Protocol.MGSessionType.None;
			}
		}

		#endregion
	}
}
