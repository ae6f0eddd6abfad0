using System;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.Metadata;
using Dorsatix.Core.Common;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO
{
	public abstract class MethodBase : IMethodInvoker, IDisposable
	{
		public abstract MethodResult Invoke();

		public abstract void Dispose();

		private InvokeParameterList mParameters;
		/// <summary>
		/// Gets/Sets the InvokeParameterList.
		/// If the InvokeParameterList was not set prior to get, one will be created.
		/// </summary>
		public virtual InvokeParameterList Parameters
		{
			get
			{
				// The getter never returns null; a missing or null-assigned list is replaced by an
				// empty one.
				if (mParameters == null)
				{
					mParameters = new InvokeParameterList();
				}

				return mParameters;
			}

			set { mParameters = value; }
		}

		private IIDOMetadata mIdoDef;
		/// <summary>
		/// Gets/Sets the IIDOMetadata for this IDO.
		/// </summary>
		public virtual IIDOMetadata IdoDef
		{
			get { return mIdoDef; }

			set { mIdoDef = value; }
		}

		protected bool IsParameterIdoFilter(string paramName)
		{
			// Matches the name with or without the SQL "@" prefix, case-sensitively.
			return paramName == "IdoFilter" || paramName == "@IdoFilter";
		}

		protected string GetIdoFilter()
		{
			// Without metadata no per-user filter is built, and an empty string is returned.
			if (mIdoDef != null)
			{
				return CommandBuilder.PrepareSqlExpression(
					FilterBuilder.GetFilterForCurrentUser(IDORuntime.Context, mIdoDef),
					mIdoDef, null);
			}
			else
			{
				return string.Empty;
			}
		}
	}
}
