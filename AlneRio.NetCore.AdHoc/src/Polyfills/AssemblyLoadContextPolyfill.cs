#if NETFRAMEWORK
using System.Reflection;

namespace System.Runtime.Loader
{
    /// <summary>
    /// .NET Framework has no AssemblyLoadContext: the members that AssemblyLoadUtilities calls,
    /// over the framework's own loading.
    /// </summary>
    internal class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        public static AssemblyName GetAssemblyName(string assemblyPath)
        {
            return AssemblyName.GetAssemblyName(assemblyPath);
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
#endif
