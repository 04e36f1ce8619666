/*
 * Finds the project file of a built assembly by walking up from its output folder, reads its
 * target frameworks, and locates the build output for a chosen framework. LoadForAssembly chains
 * GetProjectPath and LoadFile, and LoadText fills a Project. That Project then answers which .NET
 * Framework or .NET Core framework is listed and where its Debug output lies. A missing framework
 * or output raises ProjectCsprojException with an explanatory message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace AlneRio.NetCore.TestRunner {
    public class ProjectCsproj {
        public static Project LoadForAssembly(string assemblyFile) {
            // When no project file is found, GetProjectPath throws a plain Exception, not
            // ProjectCsprojException.
            var projectFile = GetProjectPath(assemblyFile);

            // Example: P.dll gives "P", which later builds the output paths for other frameworks.
            var assemblyName = Path.GetFileNameWithoutExtension(assemblyFile);
            var project = LoadFile(projectFile, assemblyName);

            return project;
        }

        public static Project LoadFile(string projectFile, string assemblyName) {
            // Normalises the path so that ProjectDirectory is absolute.
            projectFile = Path.GetFullPath(projectFile);
            var xml = File.ReadAllText(projectFile);
            return LoadText(xml, projectFile, assemblyName);
        }

        public static Project LoadText(string xml, string projectFile, string assemblyName) {
            var project = new Project {
                ProjectFile = projectFile,
                ProjectDirectory = Path.GetDirectoryName(projectFile),
                AssemblyName = assemblyName
            };

            var xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the XML are not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xml);
            // Without a namespace manager, the XPath matches only elements with no XML namespace,
            // and only the first match is used. TargetFrameworks takes precedence over
            // TargetFramework.
            var targetFrameworks = SelectElementText(xmlDoc, "/Project/PropertyGroup/TargetFrameworks");
            if(targetFrameworks != null) {
                // Example: "netcoreapp1.0;net451" adds two keys. Repeated monikers collapse into
                // one key, and a trailing ';' adds an empty key.
                foreach(var tfm in targetFrameworks.Split(new char[] { ';' })) {
                    project.frameworks[tfm] = true;
                }
            } else {
                var targetFramework = SelectElementText(xmlDoc, "/Project/PropertyGroup/TargetFramework");
                if(targetFramework != null) {
                    project.frameworks[targetFramework] = true;
                }
            }

            return project;
        }

        static string SelectElementText(XmlDocument xmlDoc, string xpath) {
            var element = xmlDoc.SelectSingleNode(xpath) as XmlElement;
            // Null when the node is missing or is not an element.
            return element?.InnerText;
        }

        /// <summary>
        /// Example: for C:\P\bin\Debug\net451\P.exe, the first attempt checks C:\P\P.csproj. The
        /// second attempt starts one folder higher. The folder name must equal the project file's
        /// base name.
        /// </summary>
        public static string GetProjectPath(string path) {
            string projectFile =
                FindProjectPath(path, @"..\..\..") ??
                FindProjectPath(path, @"..\..\..\..");
            if(projectFile == null) {
                throw new Exception("Couldn't find 'project.json' relative to: " + path);
            }
            return projectFile;
        }

        private static string FindProjectPath(string path, string relativePath) {
            var dir = Path.GetDirectoryName(path);
            var absolute = Path.GetFullPath(Path.Combine(dir, relativePath));

            // GetFileName of a directory path gives its last segment, for example "P" for C:\P.
            var basePath = Path.GetFileName(absolute);
            var projectFile = Path.Combine(absolute, basePath + ".csproj");
            return File.Exists(projectFile) ? projectFile : null;
        }

        public class Project {
            /// <summary>
            /// Output paths always use the Debug configuration.
            /// </summary>
            private const string config = "Debug";

            /// <summary>
            /// Used as a set of target framework monikers; the values are not read.
            /// </summary>
            public Dictionary<string, object> frameworks { get; set; } = new Dictionary<string, object>();
            public string ProjectDirectory { get; internal set; }
            public string ProjectFile { get; internal set; }
            public string AssemblyName { get; set; }

            /// <summary>
            /// Returns the first netcoreapp* or netstandard* key in the dictionary's enumeration
            /// order, or null.
            /// </summary>
            public string FindNetCoreFramework() {
                foreach(var framework in frameworks.Keys) {
                    if(isNetCoreFramework(framework)) {
                        return framework;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns the first key that starts with "net" and is not .NET Core or .NET Standard,
            /// such as "net451", or null if there is none.
            /// </summary>
            public string FindNetFramework() {
                foreach(var framework in frameworks.Keys) {
                    if(isNetCoreFramework(framework)) {
                        // Skip
                    } else if(framework.StartsWith("net")) {
                        return framework;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns whichever key the dictionary enumerates first, or null when it is empty.
            /// </summary>
            public string GetFirstFramework() {
                foreach(var framework in frameworks.Keys) {
                    return framework;
                }
                return null;
            }

            static bool isNetCoreFramework(string framework) {
                if(framework.StartsWith("netcoreapp")) {
                    return true;
                } else if(framework.StartsWith("netstandard")) {
                    return true;
                } else {
                    return false;
                }
            }

            /// <summary>
            /// Example: framework "net451" and assembly "P" try
            /// &lt;ProjectDirectory&gt;\bin\Debug\net451\P.exe, then P.dll. The out parameter is
            /// set even when the file search then throws.
            /// </summary>
            public string GetNetFrameworkAssemblyFile(out string framework) {
                framework = FindNetFramework();
                if(framework == null) {
                    var projectJsonExamples = ProjectJsonExamples.CoreAndNet451;
                    var message = formatExampleProjectMessge(
                        ".NET Framework", "net451", ProjectFile,
                        projectJsonExamples);

                    throw new ProjectCsprojException(message);
                }

                var extension = ".exe";
                var assemblyFile = Path.Combine(ProjectDirectory, @"bin", config, framework, AssemblyName + extension);
                if(File.Exists(assemblyFile)) {
                    return assemblyFile;
                }

                // Can .NET Framework assemblies be compiled as .exe or .dll?
                extension = ".dll";
                // ChangeExtension keeps the folder and base name, so only .exe becomes .dll, and
                // the error message names the .dll path.
                assemblyFile = Path.ChangeExtension(assemblyFile, extension);
                if(File.Exists(assemblyFile)) {
                    return assemblyFile;
                }

                var frameworkName = ".NET Framework";
                var message2 = formatAssemblyNotFoundMesssage(frameworkName, assemblyFile + " (or .exe)", ProjectFile);
                throw new ProjectCsprojException(message2);
            }

            /// <summary>
            /// Only a .dll is looked for, for example bin\Debug\netcoreapp1.0\P.dll.
            /// </summary>
            public string GetNetCoreAssemblyFile(out string framework) {
                framework = FindNetCoreFramework();
                if(framework == null) {
                    var projectJsonExamples = ProjectJsonExamples.CoreAndNet451;
                    var message = formatExampleProjectMessge(
                        ".NET Core", "netcoreapp1.0", ProjectFile,
                        projectJsonExamples);

                    throw new ProjectCsprojException(message);
                }

                var filename = AssemblyName + ".dll";
                var assemblyFile = Path.Combine(ProjectDirectory, @"bin", config, framework, filename);

                if(!File.Exists(assemblyFile)) {
                    var message2 = formatAssemblyNotFoundMesssage(".NET Core", assemblyFile, ProjectFile);
                    throw new ProjectCsprojException(message2);
                }

                return assemblyFile;
            }

            /// <summary>
            /// Shared by both finders: {2} receives the project file path and {3} the example JSON.
            /// </summary>
            static string formatExampleProjectMessge(
                string frameworkName, string frameworkMoniker,
                string projectJsonFile, string example
                ) {
                string message =
                    string.Format(
                        @"No {0} element (e.g. '{1}') is defined in the 'frameworks' element of:
{2}

Here is an example 'project.json' that can be executed with .NET Core and .NET Framework 4.5.1:

{3}

If you're using .NET Core Tooling Preview 2, I recommend doing the following when adding a new framework:

1) Add new framework to `frameworks` element.
2) Right click and `Unload Project`.
3) Right click and `Reload Project`.
4) Delete `project.json.lock` file.",
                        frameworkName, frameworkMoniker, projectJsonFile, example);
                return message;
            }

            static string formatAssemblyNotFoundMesssage(string frameworkName, string assemblyFile, string projectJsonFile) {
                return string.Format(
                    @"Couldn't find {0} assembly at:
{1}

Your 'project.json' can be found here:
{2}

You shouldn't be seeing this! Please have a look at the following issue to find a solution:
https://issues.example/testrunner/issues/24",
                    frameworkName, assemblyFile, projectJsonFile);
            }
        }
    }

    /// <summary>
    /// run catches this exception and shows only its message, without the generic help text that
    /// Run adds.
    /// </summary>
    public class ProjectCsprojException : Exception {
        public ProjectCsprojException(string message) : base(message) {
        }
    }
}
