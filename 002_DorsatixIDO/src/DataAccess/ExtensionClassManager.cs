/*
 * Keeps one extension-class object per IDO name. The constructor registers each class description
 * under its IDO name, ignoring case. Initialize must run before GetInstance can return anything:
 * for each entry it loads the assembly from the runtime's custom-assembly cache for the current
 * user, creates the class, and hands the shared context to any class that implements
 * IIDOExtensionClass. SetPayload updates the Request of that same shared context. Dispose disposes
 * each instance and empties the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Dorsatix.Core.Common;
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess
{
	internal class ExtensionClassManager : IDisposable
	{
		/// <summary>
		/// Pairs a class description with its object, which stays null until Initialize creates it.
		/// </summary>
		private class ExtensionClassInstance
		{
			public ExtensionClassInfo ClassInfo;
			public object Instance;
		}
		/// <summary>
		/// Shared by every instance created in Initialize, so a payload set through SetPayload is
		/// seen by all of them.
		/// </summary>
		Dorsatix.IDO.IIDOExtensionClassContext context = null;
		private Dictionary<string, ExtensionClassInstance> extensionClassMap = new Dictionary<string, ExtensionClassInstance>(StringComparer.OrdinalIgnoreCase);
		public ExtensionClassManager(ExtensionClassInfo[] extClassInfos)
		{
			for (int i = 0; i < extClassInfos.Length; i++)
			{
				ExtensionClassInstance eci = new ExtensionClassInstance();
				eci.ClassInfo = extClassInfos[i];
				eci.Instance = null;

				// Keyed by IDO name without case, as methods look it up by their owner's name; two infos
				// with the same IDO name throw from Dictionary.Add.
				extensionClassMap.Add(extClassInfos[i].IDOName, eci);
			}
		}
		public void Initialize(Dorsatix.IDO.IIDOExtensionClassContext context)
		{
			this.context = context;
			foreach (ExtensionClassInstance eci in extensionClassMap.Values)
			{
				Dorsatix.IDO.Metadata.CustomAssemblyCache assemblyCache = Dorsatix.IDO.IDORuntime.GetMetadataCache().CustomAssemblies;
				Assembly asm = null;
				// An entry with no assembly name is left without an instance, so GetInstance
				// returns null for its IDO.
				if (!string.IsNullOrEmpty(eci.ClassInfo.AssemblyName))
					asm = assemblyCache.GetAssembly(eci.ClassInfo.AssemblyName, Dorsatix.IDO.IDORuntime.Context.UserName, false);
				
				if (asm != null)
				{
					try
					{
						// Assembly.CreateInstance returns null when the type is not found, which
						// the check below turns into an error.
						eci.Instance = asm.CreateInstance(eci.ClassInfo.QualifiedClassName);
					}
					catch (Exception createEx)
					{
						// Only the inner message is kept in the new error text.
						MGException.Throw("Unable to create IDO extension class {0} for {1} IDO\n{2}", eci.ClassInfo.QualifiedClassName, context.IDO.Name, createEx.Message);
					}
					if (eci.Instance == null)
						MGException.Throw("Unable to create IDO extension class {0} for {1} IDO", eci.ClassInfo.QualifiedClassName, context.IDO.Name);

					// Initialize extension class' context
					Dorsatix.IDO.IIDOExtensionClass iECI = eci.Instance as Dorsatix.IDO.IIDOExtensionClass;
					if (iECI != null)
						iECI.SetContext(context);
				}
			}
			
		}
		/// <summary>
		/// Returns null for an unknown name, or for a known name before Initialize has run.
		/// </summary>
		public object GetInstance(string idoName)
		{
			object obj = null;
			if (extensionClassMap.ContainsKey(idoName))
				obj = extensionClassMap[idoName].Instance;
			
			return obj;
		}
		public void SetPayload(PayloadBase payload)
		{
			// Requires Initialize to have run first, because context stays null until then.
			context.Request = payload;
		}
		#region IDisposable Members

		public void Dispose()
		{
			foreach (ExtensionClassInstance eci in extensionClassMap.Values)
			{
				System.IDisposable dispInst = eci.Instance as System.IDisposable;
				if (dispInst != null)
					dispInst.Dispose();
			}
			// Clearing the map makes GetInstance return null after disposal.
			extensionClassMap.Clear();
		}

		#endregion
	}
}
