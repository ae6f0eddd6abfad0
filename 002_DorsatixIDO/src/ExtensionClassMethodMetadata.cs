/*
 * Reads an IDOMethodAttribute from a method through CustomAttributeData, without creating the
 * attribute object, and extracts the method flags and the name of the message parameter.
 * LoadMetadata returns null when the method has no such attribute, and IsExtensionClassMethod is
 * the same test reduced to a bool.
 */
using System;
using System.Reflection;

namespace Dorsatix.IDO
{
	public class ExtensionClassMethodMetadata
	{
		MethodFlags methodFlags;					// Method attributes
		string methodName = String.Empty;			// IDO method name
		string messageParameter = string.Empty;		// Name of parameter containing message

		/// <summary>
		/// Private, so instances come only from LoadMetadata.
		/// </summary>
		private ExtensionClassMethodMetadata()
		{

		}

		public string MethodName
		{
			get { return this.methodName; }
		}

		public MethodFlags Flags
		{
			get { return this.methodFlags; }
		}
		public string MessageParameter
		{
			get { return this.messageParameter; }
		}

		public static bool IsExtensionClassMethod(System.Reflection.MethodInfo mi)
		{
			return FindExtensionClassMethodAttribute(mi) != null;
		}

		public static ExtensionClassMethodMetadata LoadMetadata(System.Reflection.MethodInfo mi)
		{
			ExtensionClassMethodMetadata methodInfo = null;
			CustomAttributeData attr;

			// Initialize instance members based on attributes
			attr = FindExtensionClassMethodAttribute(mi);

			if (attr != null)
			{
				methodInfo = new ExtensionClassMethodMetadata();
				methodInfo.methodName = mi.Name;
				methodInfo.methodFlags = GetMethodFlags(attr);
				methodInfo.messageParameter = GetMessageParameter(attr);
			}
			
			return methodInfo;
		}

		private static MethodFlags GetMethodFlags(CustomAttributeData methodAttr)
		{
			MethodFlags flags = MethodFlags.None;
			if (methodAttr.ConstructorArguments.Count > 0)
			{
				CustomAttributeTypedArgument arg = methodAttr.ConstructorArguments[0];
				// A positional first argument takes precedence, and the named Flags argument is
				// read only when there are no positional arguments.
				flags = (MethodFlags)arg.Value;
			}
			else
			{
				foreach (CustomAttributeNamedArgument namedArg in methodAttr.NamedArguments)
				{
					if (namedArg.MemberInfo.Name == "Flags")
					{
						flags = (MethodFlags)namedArg.TypedValue.Value;
					}
				}
				
			}
			return flags;
		}
		private static string GetMessageParameter(CustomAttributeData methodAttr)
		{
			string message = string.Empty;
			// Without a second positional argument, a named MessageParm argument is used,
			// including when there is exactly one positional argument.
			if (methodAttr.ConstructorArguments.Count > 1)
			{
				CustomAttributeTypedArgument arg = methodAttr.ConstructorArguments[1];
				message = arg.Value.ToString();
			}
			else
			{
				foreach (CustomAttributeNamedArgument namedArg in methodAttr.NamedArguments)
				{
					if (namedArg.MemberInfo.Name == "MessageParm")
					{
						message = namedArg.TypedValue.Value.ToString();
					}
				}

			}
			return message;
		}
		private static CustomAttributeData FindExtensionClassMethodAttribute(System.Reflection.MethodInfo mi)
		{
			CustomAttributeData found = null;
			// Search for attribute matching .Net Custom Attribute used by IDO methods
			foreach (CustomAttributeData attrData in CustomAttributeData.GetCustomAttributes(mi))
			{
				// Matches on the simple type name, so an attribute of the same name from any
				// namespace or assembly also counts.
				if (attrData.Constructor.ReflectedType.Name == typeof(IDOMethodAttribute).Name)
				{
					found = attrData;
					break;
				}
			}
			return found;
		}
	}
}
