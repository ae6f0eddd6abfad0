/*
 * Calls a named method on an extension object through reflection, converting the invocation's
 * string parameters to that method's CLR parameter types. Invoke finds the method by name and
 * checks its parameter count, allowing one extra trailing parameter that is recognised as an IDO
 * filter. It converts each supplied value, then fills the filter slot from GetIdoFilter and
 * appends the filter to Parameters. After the call, it copies every by-ref result back into the
 * matching entry of Parameters.
 */
using System;
using System.Reflection;
using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;
using Dorsatix.IDO.Metadata;

namespace Dorsatix.IDO
{
	public class CustomMethod : MethodBase
	{
		#region private variables
		object mExtensionClass;
		Method mMethodDef;
		#endregion

		#region constructor
		public CustomMethod(object extensionClass, Dorsatix.IDO.Metadata.Method methodDef)
		{
			mExtensionClass = extensionClass;
			mMethodDef = methodDef;
		}
		#endregion

		#region override implementation
		public override MethodResult Invoke()
		{
			// Look up the method definition
			MethodInfo mi = null;
			// Lookup is by name only, so a type with several overloads of that name makes
			// GetMethod throw AmbiguousMatchException.
			mi = mExtensionClass.GetType().GetMethod(mMethodDef.Name);

			if (mi == null)
				MGException.Throw("Method {0} not found.", mMethodDef.Name);

			// Check parameter count.  Method may have dynamic ido filter
			// parameter which we need to generate.
			ParameterInfo[] prmInfoArray = mi.GetParameters();

			// Two shapes pass: the counts are equal and the last parameter is not a filter (or
			// there are none), or the method has exactly one more parameter and that last one is a
			// filter. Example: 2 supplied values against a method with 3 parameters whose last is
			// a filter is accepted.
			if (prmInfoArray.Length != Parameters.Count && prmInfoArray.Length != Parameters.Count + 1
				|| (prmInfoArray.Length == Parameters.Count + 1 && !IsParameterIdoFilter(prmInfoArray[prmInfoArray.Length-1].Name))
				|| (prmInfoArray.Length == Parameters.Count) && prmInfoArray.Length != 0 && IsParameterIdoFilter(prmInfoArray[prmInfoArray.Length-1].Name)
				)
				MGException.Throw("Wrong number of parameters in call to {0} method.", mMethodDef.Name);

			// Coerce parameter data types
			object[] prms = new object[prmInfoArray.Length];
			// Only the supplied values are converted here; the trailing filter slot stays empty
			// until the filter step below.
			for (int pIdx = 0; pIdx < Parameters.Count; pIdx++)
			{
				ParameterInfo pInfo = prmInfoArray[pIdx];
				InvokeParameter prm = Parameters[pIdx];

				if (prm.IsNull)
				{
					if (pInfo.ParameterType.IsValueType)
					{
						// A null is accepted for a value-type parameter only when that type is
						// nullable; any other value type throws.
						if (TypeUtil.IsNullableCLRValueType(pInfo.ParameterType))
							prms[pIdx] = null;
						else
							MGException.Throw("Error calling {0} method.  Parameter {1} may not be null.", mMethodDef.Name, pIdx.ToString() );
					}
					else
						prms[pIdx] = null;
				}
				else
				{
					string strVal = prm.Value;
					Type prmDT = pInfo.ParameterType;

					// The parsed value is written straight into its slot of the argument array.
					if (!TextUtil.ParseNormalizedString(strVal, prmDT, out prms[pIdx]))
						MGException.Throw("Error calling {0} method.  Unable to coerce parameter {1} [{2}] to data type {3}", mMethodDef.Name, pIdx.ToString(), prm.Value, pInfo.ParameterType.Name);
				}
			}

			// Check if method has extra ido filter parameter (dynamically generated at runtime)
			if (prmInfoArray.Length != Parameters.Count)
			{
				string idoFilter = GetIdoFilter();
				prms[prmInfoArray.Length - 1] = idoFilter;

				// Adding the filter here keeps Parameters as long as prmInfoArray; without it, the
				// by-ref loop below would index past the end of Parameters.
				Parameters.Add(idoFilter);
			}

			// Call method
			object retVal = mi.Invoke(mExtensionClass, prms);

			// Check for ref parameters
			for (int pIdx = 0; pIdx < prmInfoArray.Length; pIdx++)
			{
				ParameterInfo prmInfo = prmInfoArray[pIdx];
				InvokeParameter idoParm = Parameters[pIdx];
				// MethodInfo.Invoke writes ref and out results back into prms, which is where they
				// are read from here.
				if (prmInfo.ParameterType.IsByRef)
				{
					idoParm.SetValue(prms[pIdx]);
					idoParm.ByRef = true;
				}
			}

			return new MethodResult(retVal);
		}

		public override void Dispose()
		{
		}
		#endregion

	}
}
