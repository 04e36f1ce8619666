/*
 * Loads the target assembly by name. For targets without a runtime config file, it also preloads
 * each referenced assembly from the Windows netstandard1.3 runtime folder of the NuGet packages
 * directory, so that later loads by name can find them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using AlneRio.Utilities;

namespace AlneRio.NetCore
{
    static class AssemblyLoadUtilities
    {
        internal static Assembly LoadFrom(string assemblyFile)
        {
            // Only the assembly name is read from the file; Assembly.Load then resolves that name
            // through normal probing, not through the file's path.
            var assemblyName = AssemblyLoadContext.GetAssemblyName(assemblyFile);
            return Assembly.Load(assemblyName);
        }

        internal static Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
        }

        internal static void TryLoadReferencedAssemblies(string targetAssemblyFile)
        {
            // For C:\app\Tests.dll this checks for C:\app\Tests.runtimeconfig.json, and when that
            // file exists no preloading is done.
            var runtimeConfigJson = Path.ChangeExtension(targetAssemblyFile, "runtimeconfig.json");
            if (File.Exists(runtimeConfigJson))
            {
                // Nothing to do
                return;
            }

            var targetAssembly = LoadFrom(targetAssemblyFile);
            foreach (var referenceName in targetAssembly.GetReferencedAssemblies())
            {
                // The loaded assembly, or null when no file exists, is discarded; only the side
                // effect of loading into the default context matters.
                ResolvingRuntimesWinLibNetStandard13(AssemblyLoadContext.Default, referenceName);
            }
        }

        internal static Assembly ResolvingRuntimesWinLibNetStandard13(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            var v = assemblyName.Version;
            var versionString = $"{v.Major}.{v.Minor}.{v.Build}";
            var assemblyPath = string.Format(@"{0}\{1}\runtimes\win\lib\netstandard1.3\{0}.dll", assemblyName.Name, versionString);
            var fullPath = Path.Combine(NuGetUtilities.PackagesDirectory, assemblyPath);
            if (!File.Exists(fullPath))
            {
                return null;
            }
            return context.LoadFromAssemblyPath(fullPath);
        }
    }
}
