/*
 * Parses an assembly-name string of the form Name, Version=min-max into an AssemblyName plus an
 * optional upper version bound, and ToString formats it back in the same shape.
 */
namespace AlneRio.Configuration {
    using System;
    using System.Reflection;

    public class TargetFrameworkInfo {
        private AssemblyName assemblyName;
        private Version maxVersion;

        public TargetFrameworkInfo(string assemblyName) {
            parseAssemblyName(assemblyName);
        }

        public AssemblyName AssemblyName {
            get { return assemblyName; }
        }

        public Version MaxVersion {
            get { return maxVersion; }
        }

        void parseAssemblyName(string name) {
            assemblyName = new AssemblyName();
            // Without a comma the whole string is taken as the name and no version is read.
            int index = name.IndexOf(',');
            if (index != -1) {
                assemblyName.Name = name.Substring(0, index);
                string version = findProperty(name, "Version");
                if (version != null) {
                    // Example: nunit.framework, Version=2.5-2.6 gives Name nunit.framework,
                    // Version 2.5 and MaxVersion 2.6. A malformed version part makes the Version
                    // constructor throw.
                    string[] versions = version.Split('-');
                    if (versions.Length > 0) {
                        string minVersion = versions[0];
                        assemblyName.Version = new Version(minVersion);
                    }
                    if (versions.Length > 1) {
                        string _maxVersion = versions[1];
                        maxVersion = new Version(_maxVersion);
                    }
                }
            }
            else {
                assemblyName.Name = name;
            }
        }

        static string findProperty(string name, string key) {
            string findKey = key + "=";
            // Matches Version= anywhere in the string and returns the text up to the next comma,
            // or up to the end if there is none.
            int startIndex = name.IndexOf(findKey);
            if (startIndex == -1) {
                return null;
            }
            startIndex = startIndex + findKey.Length;
            int endIndex = name.IndexOf(',', startIndex);
            if (endIndex == -1) {
                endIndex = name.Length;
            }
            return name.Substring(startIndex, endIndex - startIndex);
        }

        public override string ToString() {
            string text = assemblyName.Name;
            // The upper bound is written only when a minimum version exists, which matches the
            // min-max shape that parseAssemblyName reads.
            if (assemblyName.Version != null) {
                text += ", Version=" + assemblyName.Version;
                if (maxVersion != null) {
                    text += "-" + maxVersion;
                }
            }
            return text;
        }
    }
}
