using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dorsatix.IDO
{
    /// <summary>
    /// Loads assemblies to read their metadata without running them, in a metadata load context
    /// that resolves references from the runtime's and this application's folders.
    /// </summary>
    internal static class ReflectionOnly
    {
        private static MetadataLoadContext NewContext()
        {
            List<string> paths = new List<string>(Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll"));
            paths.AddRange(Directory.GetFiles(AppContext.BaseDirectory, "*.dll"));
            paths.Add(typeof(ReflectionOnly).Assembly.Location);
            return new MetadataLoadContext(new PathAssemblyResolver(paths));
        }

        public static Assembly Load(byte[] image)
        {
            return NewContext().LoadFromByteArray(image);
        }

        public static Assembly Load(string assemblyName)
        {
            return NewContext().LoadFromAssemblyName(assemblyName);
        }
    }
}
