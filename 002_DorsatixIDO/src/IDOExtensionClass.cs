using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dorsatix.IDO
{
    /// <summary>
    /// Result ranges: 0 success, 1 to 4 warnings, 5 and up failures; warnings do not count as
    /// failed.
    /// </summary>
    public class MethodResultCode
    {
        public const int Success = 0;
        public const int MinWarning = 1;
        public const int MaxWarning = 4;
        public const int MinError = 5;
        public static bool Failed(int resultCode)
        {
            return resultCode >= MinError;
        }

        /// <summary>
        /// Private constructor; the class only holds constants and a static check.
        /// </summary>
        MethodResultCode() { }
    }

    /// <summary>Declare an IDO extension class assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class IDOExtensionClassAssemblyAttribute : System.Attribute
    {
        private string assemblyName = string.Empty;

        public IDOExtensionClassAssemblyAttribute(string name)
        {
            // An empty or null name is refused when the attribute is constructed.
            if (string.IsNullOrEmpty(name))
            {
                throw new ApplicationException("IDOExtensionClassAssembly name is missing.");
            }

            assemblyName = name;
        }

        /// <summary>Name of extension class assembly.</summary>
        public string Name
        {
            get { return assemblyName; }
        }
    }

    /// <summary>Declare an IDO extension class.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class IDOExtensionClassAttribute : System.Attribute
    {
        private string idoName;

        public IDOExtensionClassAttribute(string idoName)
        {
            this.idoName = idoName;
        }

        /// <summary>Name of IDO this extension class is for.</summary>
        public string IDOName
        {
            get { return idoName; }
            set { idoName = value; }
        }
    }

    /// <summary>Declare an IDO extension class method.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class IDOMethodAttribute : System.Attribute
    {
        private MethodFlags methodFlags;
        /// <summary>
        /// MessageParm defaults to empty, not null, unless set to null.
        /// </summary>
        private string messageParm = string.Empty;

        /// <summary>Construct an instance.</summary>
        public IDOMethodAttribute()
        {
        }

        /// <summary>Construct an instance with specified flags.</summary>
        /// <param name="flags">Method flags.</param>
        public IDOMethodAttribute(MethodFlags flags)
            : this()
        {
            methodFlags = flags;
        }

        /// <summary>Construct an instance with specified flags and message parm.</summary>
        /// <param name="flags">Method flags.</param>
        public IDOMethodAttribute(MethodFlags flags, string messageParm)
            : this(flags)
        {
            this.messageParm = messageParm;
        }

        /// <summary>Method flags.</summary>
        public MethodFlags Flags
        {
            get { return methodFlags; }
            set { methodFlags = value; }
        }

        /// <summary>Name of message parameter.</summary>
        public string MessageParm
        {
            get { return messageParm; }
            set { messageParm = value; }
        }
    }

    /// <summary>Class containing metadata for an IDO extension class assembly.</summary>
    public class ExtensionAssemblyMetadata
    {
        private AssemblyName assemblyName;
        private string name = string.Empty;
        private List<ExtensionClassMetadata> classList = new List<ExtensionClassMetadata>();

        private ExtensionAssemblyMetadata() { }

        /// <summary>Load metadata from an assembly image.</summary>
        /// <param name="assemblyImage">Assembly image.</param>
        /// <returns>Loaded metadata.</returns>
        public static ExtensionAssemblyMetadata LoadMetadata(byte[] assemblyImage)
        {
            // Reflection-only: the metadata is read without running the uploaded code, and
            // references resolve through the reflection-only handler.
            return LoadMetadata(ReflectionOnly.Load(assemblyImage));
        }

        /// <summary>Load metadata from an reflection loaded assembly.</summary>
        /// <param name="assembly">Reflection loaded assembly.</param>
        /// <returns>Loaded metadata.</returns>
        public static ExtensionAssemblyMetadata LoadMetadata(Assembly assembly)
        {
            ExtensionAssemblyMetadata md = new ExtensionAssemblyMetadata();
            md.assemblyName = assembly.GetName();
            // An assembly without the assembly attribute gets an empty name and is still scanned.
            md.name = GetExtensionClassAssemblyName(assembly);

            // GetTypes throws ReflectionTypeLoadException if any type cannot be loaded, which
            // stops the whole scan.
            foreach (Type type in assembly.GetTypes())
            {
                if (ExtensionClassMetadata.IsExtensionClass(type))
                {
                    md.classList.Add(ExtensionClassMetadata.LoadMetadata(type));
                }
            }

            return md;
        }

        /// <summary>Name of extension class assembly.</summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>Assembly name.</summary>
        public AssemblyName AssemblyName
        {
            get { return assemblyName; }
        }

        /// <summary>Extension classes in this assembly.</summary>
        public IEnumerable<ExtensionClassMetadata> Classes
        {
            get
            {
                foreach (ExtensionClassMetadata method in classList)
                {
                    yield return method;
                }
            }
        }

        private static string GetExtensionClassAssemblyName(Assembly assembly)
        {
            // CustomAttributeData is used because reflection-only assemblies cannot create
            // attribute instances.
            IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(assembly);
            string name = string.Empty;

            foreach (CustomAttributeData attr in attributes)
            {
                // Matched by simple type name only, because the assembly's attribute type may come
                // from a different load of this assembly than typeof gives.
                if (attr.Constructor.ReflectedType.Name ==
                    typeof(IDOExtensionClassAssemblyAttribute).Name)
                {
                    // Constructor Arg0 has the IDO Extension class Assembly Name
                    name = attr.ConstructorArguments[0].Value.ToString();
                    // Only the first matching attribute counts.
                    break;
                }
            }

            return name;
        }
    }

    /// <summary>Class containing metadata for an IDO extension class.</summary>
    public class ExtensionClassMetadata
    {
        private string idoName;
        private string className = string.Empty;
        private string classNamespace = string.Empty;
        private List<ExtensionClassMethodMetadata> methodList = new List<ExtensionClassMethodMetadata>();

        private ExtensionClassMetadata() { }

        /// <summary>IDO that this extension class is for.</summary>
        public string IDOName
        {
            get { return idoName; }
        }

        /// <summary>Name of class.</summary>
        public string ClassName
        {
            get { return className; }
        }

        /// <summary>Class namespace.</summary>
        public string ClassNamespace
        {
            get { return classNamespace; }
        }

        /// <summary>Methods of this extension class.</summary>
        public IEnumerable<ExtensionClassMethodMetadata> Methods
        {
            get
            {
                foreach (ExtensionClassMethodMetadata method in methodList)
                {
                    yield return method;
                }
            }
        }

        /// <summary>Test to determine if a Type represents an IDO extension class.</summary>
        /// <param name="type">Type to test.</param>
        /// <returns>Returns true if this type is an IDO extension class.</returns>
        public static bool IsExtensionClass(Type type)
        {
            return FindExtensionClassAttribute(type) != null;
        }

        /// <summary>Load metadata for an IDO extension class.</summary>
        /// <param name="type">IDO extension class.</param>
        /// <returns>Loaded metadata.</returns>
        public static ExtensionClassMetadata LoadMetadata(Type type)
        {
            ExtensionClassMetadata md = null;
            // Returns null for types without the class attribute.
            CustomAttributeData attr = FindExtensionClassAttribute(type);

            if (attr != null)
            {
                md = new ExtensionClassMetadata();
                md.className = type.Name;
                md.classNamespace = type.Namespace;
                //  ConstructorArg0 is the name of the IDO class
                md.idoName = attr.ConstructorArguments[0].Value.ToString();

                // FlattenHierarchy adds nothing for instance members, so only public instance
                // methods declared or inherited through the type are considered.
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy))
                {
                    if (ExtensionClassMethodMetadata.IsExtensionClassMethod(method))
                    {
                        md.methodList.Add(ExtensionClassMethodMetadata.LoadMetadata(method));
                    }
                }
            }

            return md;
        }

        private static CustomAttributeData FindExtensionClassAttribute(Type type)
        {
            CustomAttributeData attr = null;
            IList<CustomAttributeData> classAttributes = CustomAttributeData.GetCustomAttributes(type);
            foreach (CustomAttributeData a in classAttributes)
            {
                // The same name-only match as for the assembly attribute; any attribute class
                // called IDOExtensionClassAttribute matches.
                if (a.Constructor.ReflectedType.Name != typeof(IDOExtensionClassAttribute).Name)
                {
                    continue;
                }

                attr = a;
                break;
            }

            return attr;
        }
    }
}
