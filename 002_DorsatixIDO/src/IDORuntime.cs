using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;


namespace Dorsatix.IDO
{
	/// <summary>
	/// Values are fixed integers; the StoredProcStep numbers are not contiguous, so add new members
	/// with explicit values.
	/// </summary>
	public enum AppMessageType : int
	{
		Unknown = -1,
		Delete = 0,
		Exists = 1,
		KeyField = 2,
		NotUpdatable = 3,
		ChildExists = 4,
		StoredProcStep1 = 5,
		StoredProcStep2 = 6,
		DeleteSystemType = 7,
		InvalidValue = 8,
		DeleteNotAllowed = 9,
		ChartUpdate = 10,
		StoredProcStep3 = 11,
		StoredProcStep4 = 12,
		StoredProcStep5 = 13,
		StoredProcStep6 = 14,
		StoredProcStep7 = 15,
		StoredProcStep8 = 16,
		ConstraintViolation = 17,
		ReferenceViolation = 18,
		StoredProcStep9 = 19,
		StoredProcStep10 = 20,
		StoredProcStep11 = 21,
		StoredProcStep12 = 22,
		StoredProcStep13 = 23,
		StoredProcStep14 = 24,
		StoredProcStep15 = 25,
		StoredProcStep16 = 26,
		StoredProcStep17 = 27,
		StoredProcStep18 = 28,
		StoredProcStep19 = 29,
		StoredProcStep20 = 30,
		StoredProcStep21 = 31,
		StoredProcStep22 = 32,
		StoredProcStep23 = 33,
		StoredProcStep24 = 34,
		StoredProcStep25 = 35,
		StoredProcStep26 = 36,
		StoredProcStep27 = 37,
		StoredProcStep28 = 38,
		StoredProcStep29 = 39,
		StoredProcStep30 = 40
	}

	public struct ApplicationEventParameter
	{
		public string Name;
		public string Value;
		public bool Output;
	}

	[Serializable]
	public struct EventSystemSettings
	{
		public bool UseCustomSettings;
		public string IncludeAccessAs;
		public string ExcludeAccessAs;
		public bool IgnoreBlankAccessAs;
	}

	[Serializable]
	public struct FormComponentPrivileges
	{
		public string Name;
		public ObjectPrivileges Privileges;
	}

	public delegate void IDOEventHandler(object sender, IDOEventArgs args);

	/// <summary>
	/// Enumerator that defines the state of the IDO runtime after initialization.
	/// </summary>
	public enum IDORuntimeStatus : int
	{
		///<summary>IDO Runtime is okay and application may begin using IDO objects</summary>
		Ready=0,
		///<summary>IDO Runtime was unable to initialize due to an invalid configuration</summary>    
		InvalidConfiguration = 1,
		///<summary> IDO Runtime failure; check for other errors </summary>
		FailedToInitialize = 2,
		///<summary> A call to Initialize was made after a previous call to Initialize </summary>
		AlreadyInitialized = 3
	}

	public delegate void IDOUpdateEventHandler(object sender, IDOUpdateEventArgs args);

	public interface IExtensionClassManager : IDisposable
	{
		void Initialize();
		object GetInstance(string idoName);
	}

	public interface IIDOEventSource
	{
		event IDOEventHandler PreLoadCollection;
		event IDOEventHandler PostLoadCollection;
		event IDOEventHandler PreUpdateCollection;
		event IDOEventHandler PostUpdateCollection;
	}

	public interface IIDOExtensionClass
	{
		void SetContext(IIDOExtensionClassContext context);
	}
	public interface IIDOExtensionClassContext
	{
		IVirtualIDO IDO
		{
			get;
		}
		IIDOCommands Commands
		{
			get;
		}
		PayloadBase Request
		{
			get;
			set;
		}
	}
}
