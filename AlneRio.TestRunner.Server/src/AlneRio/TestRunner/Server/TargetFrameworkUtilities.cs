using System.Linq;
using Mono.Cecil;

namespace AlneRio.TestRunner.Server {
    public static class TargetFrameworkUtilities {
        /// <summary>
        /// The framework the assembly was built for, such as ".NETFramework,Version=v4.8", from its
        /// TargetFrameworkAttribute, read without loading it; null when it has none.
        /// </summary>
        public static string FindTargetFrameworkName(string assemblyPath) {
            using (var module = ModuleDefinition.ReadModule(assemblyPath)) {
                var attribute = module.Assembly.CustomAttributes
                    .FirstOrDefault(a => a.AttributeType.FullName == "System.Runtime.Versioning.TargetFrameworkAttribute");
                return attribute == null ? null : (string)attribute.ConstructorArguments[0].Value;
            }
        }
    }
}
