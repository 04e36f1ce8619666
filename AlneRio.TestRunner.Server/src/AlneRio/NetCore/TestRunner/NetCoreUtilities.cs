/*
 * Treats an assembly as .NET Core when a .deps.json file with the same base name sits beside it.
 */
using System.IO;

namespace AlneRio.NetCore.TestRunner {
    public static class NetCoreUtilities {
        public static bool IsNetCoreAssembly(string assemblyFile) {
            var depsFile = Path.ChangeExtension(assemblyFile, "deps.json");
            return File.Exists(depsFile);
        }
    }
}
