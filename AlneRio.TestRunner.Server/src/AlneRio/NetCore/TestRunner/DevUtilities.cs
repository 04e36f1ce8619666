/*
 * Locates the solution folder and, from it, the .NET Framework and .NET Core build output folders
 * of the AlneRio.NetCore.AdHoc project. The solution folder comes from an environment variable
 * when it is set, and otherwise from three levels above the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace AlneRio.NetCore.TestRunner {
    public static class DevUtilities {
        public static string NetDevPath {
            get {
                return Path.Combine(GetSolutionDirectory(), @"AlneRio.NetCore.AdHoc\bin\Debug\net35");
            }
        }

        public static string NetCoreDevPath {
            get {
                return Path.Combine(GetSolutionDirectory(), @"AlneRio.NetCore.AdHoc\bin\Debug\netcoreapp1.0");
            }
        }

        public static string GetSolutionDirectory() {
            string solutionDirectory;

            string originalSolutionPath = Environment.GetEnvironmentVariable("NCrunch.OriginalSolutionPath");
            if(originalSolutionPath != null) {
                // Running within NCrunch
                solutionDirectory = Path.GetDirectoryName(originalSolutionPath);
            } else {
                // Otherwise assume we are in the build output folder
                var executingAssemblyFile = new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath;
                var dir = Path.GetDirectoryName(executingAssemblyFile);

                // Example: an assembly in C:\Sln\Proj\bin\Debug goes up through bin, Proj and
                // Debug's parents to C:\Sln.
                solutionDirectory = Path.Combine(dir, @"..\..\..");
            }

            // GetFullPath collapses the ".." segments, so callers always get an absolute path.
            return Path.GetFullPath(solutionDirectory);
        }
    }
}
