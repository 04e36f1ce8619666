namespace AlneRio.TestRunner {
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using AlneRio.Configuration;

    /// <summary>
    /// Is a configured runner a candidate for one test assembly? Its target framework (an assembly
    /// name with a version range) must be referenced by the test assembly, or lie beside it, as
    /// the runner's TargetResolution says. The test assembly is read, not loaded.
    /// </summary>
    public class CandidateContext {
        readonly string assemblyPath;
        AssemblyName[] references;

        public CandidateContext(string assemblyPath) {
            this.assemblyPath = assemblyPath;
        }

        public bool IsCandidateTestRunner(TestRunnerInfo testRunnerInfo) {
            var targetFramework = testRunnerInfo.TargetFramework;
            if (targetFramework == null) {
                return true;
            }
            switch (testRunnerInfo.TargetResolution) {
            case TargetResolution.None:
                return true;
            case TargetResolution.Reference:
                return isReferenced(targetFramework);
            case TargetResolution.Directory:
                return isInDirectory(targetFramework);
            default:
                return isReferenced(targetFramework) || isInDirectory(targetFramework);
            }
        }

        bool isReferenced(TargetFrameworkInfo targetFramework) {
            if (references == null) {
                using (var module = Mono.Cecil.ModuleDefinition.ReadModule(assemblyPath)) {
                    references = module.AssemblyReferences.Select(r => new AssemblyName { Name = r.Name, Version = r.Version }).ToArray();
                }
            }
            return references.Any(reference => isMatch(reference, targetFramework));
        }

        bool isInDirectory(TargetFrameworkInfo targetFramework) {
            string frameworkFile = Path.Combine(Path.GetDirectoryName(assemblyPath), targetFramework.AssemblyName.Name + ".dll");
            return File.Exists(frameworkFile) && isMatch(AssemblyName.GetAssemblyName(frameworkFile), targetFramework);
        }

        static bool isMatch(AssemblyName assemblyName, TargetFrameworkInfo targetFramework) {
            if (!string.Equals(assemblyName.Name, targetFramework.AssemblyName.Name, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            var version = assemblyName.Version;
            var minVersion = targetFramework.AssemblyName.Version;
            if (minVersion != null && version < minVersion) {
                return false;
            }
            var maxVersion = targetFramework.MaxVersion;
            return maxVersion == null || toPrecision(version, maxVersion) <= maxVersion;
        }

        /// <summary>
        /// A maximum of "2.6" takes in 2.6.4.0: only the parts that the maximum names are compared.
        /// </summary>
        static Version toPrecision(Version version, Version bound) {
            if (bound.Build < 0) return new Version(version.Major, version.Minor);
            if (bound.Revision < 0) return new Version(version.Major, version.Minor, version.Build);
            return version;
        }
    }
}
