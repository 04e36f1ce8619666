/*
 * Describes one test runner and converts it to and from two storage forms: a *.tdnet XML file read
 * by Load, and a registry key read by Create and written by Write. Load resolves relative paths
 * against the file's directory and throws ApplicationException when a required element is missing.
 * Create takes registry values as they stand and returns null only for a non-integer priority.
 * Write encodes the runner type and the target resolution as value-name suffixes, which Create
 * reads back to choose the enum values.
 */
namespace AlneRio.Configuration {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Xml;

    public class TestRunnerInfo {
        public string Name;
        public string AssemblyPath;
        public string AssemblyFullPath;
        public string TypeName;
        public TargetFrameworkInfo TargetFramework;
        /// <summary>
        /// Lower values sort first in AlneRioConfiguration. The value -1 marks a registry entry
        /// that has no priority.
        /// </summary>
        public int Priority;
        public string Application;
        public string Application86;
        public string ApplicationName;
        public string ApplicationRuntimeVersion;
        public string RuntimeVersion;
        public TargetResolution TargetResolution;
        public TestRunnerType TestRunnerType;
        public ApartmentState ApartmentState;

        public static TestRunnerInfo Load(string file, TargetFrameworkInfo targetFramework, XmlDocument doc) {
            // Wraps the path in a file object so that the overload it calls can take the file's
            // directory name.
            return Load(new Internal.Rothko.FileInfo(file), targetFramework, doc);
        }

        public static TestRunnerInfo Load(Internal.Rothko.IFileInfo file, TargetFrameworkInfo targetFramework) {
            var doc = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities that the
            // document references.
            doc.XmlResolver = null;
            using (var reader = file.OpenText()) {
                doc.Load(reader);
                // The document is fully parsed before the reader is disposed. The overload called
                // here only reads the loaded document.
                return Load(file, targetFramework, doc);
            }
        }

        public static TestRunnerInfo Load(Internal.Rothko.IFileInfo file, TargetFrameworkInfo targetFramework, XmlDocument doc) {
            if (doc.DocumentElement == null) {
                throw new ApplicationException("Missing 'TestRunner' element in: " + doc.BaseURI);
            }
            if (doc.DocumentElement.Name != "TestRunner") {
                throw new ApplicationException("Expected root element to be 'TestRunner' not '" + doc.DocumentElement.Name + "' in: " + doc.BaseURI);
            }
            string friendlyName = findText(doc, "FriendlyName");
            if (friendlyName == null) {
                throw new ApplicationException("Missing 'TestRunner/FriendlyName' element in: " + doc.BaseURI);
            }
            string name = friendlyName;

            if (targetFramework != null) {
                var version = targetFramework.AssemblyName.Version;
                if (version != null) {
                    name = string.Format(name, version.Major, version.Minor, version.Build, version.Revision);
                }
            }

            string assemblyPath = findText(doc, "AssemblyPath");
            if (assemblyPath == null) {
                throw new ApplicationException("Missing 'TestRunner/AssemblyPath' element in: " + doc.BaseURI);
            }

            string directoryName = file.DirectoryName;
            // A relative AssemblyPath is resolved against the .tdnet file's directory. An absolute
            // AssemblyPath replaces that directory in Path.Combine.
            assemblyPath = Path.Combine(directoryName, assemblyPath);
            var assemblyFullPath = Path.GetFullPath(assemblyPath);

            string typeName = findText(doc, "TypeName");
            if (typeName == null) {
                throw new ApplicationException("Missing 'TestRunner/TypeName' element in: " + doc.BaseURI);
            }
            // AppDomain is the default. Enum.Parse is case-sensitive and throws ArgumentException
            // for an unknown name.
            var testRunnerType = TestRunnerType.AppDomain;
            string testRunnerTypeText = findText(doc, "TestRunnerType");
            if (testRunnerTypeText != null) {
                testRunnerType = (TestRunnerType)Enum.Parse(typeof(TestRunnerType), testRunnerTypeText);
            }

            var targetResolution = TargetResolution.Hybrid;
            string targetResolutionText = findText(doc, "TargetResolution");
            if (targetResolutionText != null) {
                targetResolution = (TargetResolution)Enum.Parse(typeof(TargetResolution), targetResolutionText);
            }

            int priority = 0;
            string priorityText = findText(doc, "Priority");
            if (priorityText != null) {
                // A non-numeric Priority makes int.Parse throw here, whereas Create traces the
                // problem and returns null.
                priority = int.Parse(priorityText);
            }

            var tfn = findText(doc, "TargetFrameworkAssemblyName");
            if (tfn != null) {
                // The file's own TargetFrameworkAssemblyName replaces the caller's framework. This
                // happens only after the name was already formatted with the caller's version
                // above.
                targetFramework = new TargetFrameworkInfo(tfn);
            }

            // The constructor sets both AssemblyPath and AssemblyFullPath to the full path.
            var testRunner = new TestRunnerInfo(name, assemblyFullPath, typeName, testRunnerType, targetFramework, targetResolution, priority);

            // Optional elements

            string apartmentStateText = findText(doc, "ApartmentState");
            if (apartmentStateText != null) {
                testRunner.ApartmentState = (ApartmentState)Enum.Parse(typeof(ApartmentState), apartmentStateText);
            }

            string application = findText(doc, "Application");
            if (application != null) {
                // Application paths are resolved in the same way as AssemblyPath, while
                // ApplicationName is kept exactly as written.
                testRunner.Application = Path.Combine(directoryName, application);
            }

            string application86 = findText(doc, "Application86");
            if (application86 != null) {
                testRunner.Application86 = Path.Combine(directoryName, application86);
            }

            testRunner.ApplicationName = findText(doc, "ApplicationName");

            return testRunner;
        }

        static string findText(XmlDocument doc, string name) {
            // Looks only at direct children of the root element. A missing element returns null,
            // and an empty element returns an empty string.
            var element = (XmlElement)doc.DocumentElement.SelectSingleNode(name);
            if (element != null) {
                return element.InnerText;
            }
            return null;
        }

        public static void Write(Internal.Rothko.IRegistryKey testRunnerKey, TestRunnerInfo testRunner) {
            // Priority is stored in the key's default value, which Create reads back with
            // GetValue(null).
            testRunnerKey.SetValue(null, testRunner.Priority.ToString());
            testRunnerKey.SetValue("FriendlyName", testRunner.Name);
            testRunnerKey.SetValue("AssemblyPath", testRunner.AssemblyFullPath);

            // Resident runners use a separate TypeName_Resident value. Every other type, None
            // included, uses TypeName, which Create reads back as AppDomain.
            switch (testRunner.TestRunnerType) {
            case TestRunnerType.Resident:
                testRunnerKey.SetValue("TypeName_Resident", testRunner.TypeName);
                break;
            default:
                testRunnerKey.SetValue("TypeName", testRunner.TypeName);
                break;
            }

            var targetFramework = testRunner.TargetFramework;
            if (targetFramework != null) {
                var tfn = targetFramework.ToString();
                // The resolution is encoded in the value name: Directory and Reference get
                // suffixes, while Hybrid and None share the plain name, which Create reads back as
                // Hybrid.
                switch (testRunner.TargetResolution) {
                case TargetResolution.Directory:
                    testRunnerKey.SetValue("TargetFrameworkAssemblyName_Directory", tfn);
                    break;
                case TargetResolution.Reference:
                    testRunnerKey.SetValue("TargetFrameworkAssemblyName_Reference", tfn);
                    break;
                default:
                    testRunnerKey.SetValue("TargetFrameworkAssemblyName", tfn);
                    break;
                }
            }

            // Only STA and MTA are written. Any other state leaves the value absent, so Create
            // keeps the default apartment state.
            switch (testRunner.ApartmentState) {
            case ApartmentState.STA:
                testRunnerKey.SetValue("ApartmentState", "STA");
                break;
            case ApartmentState.MTA:
                testRunnerKey.SetValue("ApartmentState", "MTA");
                break;
            }

            setValue(testRunnerKey, "Application", testRunner.Application);
            setValue(testRunnerKey, "Application86", testRunner.Application86);
            setValue(testRunnerKey, "ApplicationName", testRunner.ApplicationName);
        }

        /// <summary>
        /// Null values are skipped so that absent optional settings are not written to the key.
        /// </summary>
        static void setValue(Internal.Rothko.IRegistryKey key, string name, string value) {
            if (value != null) {
                key.SetValue(name, value);
            }
        }

        public static TestRunnerInfo Create(Internal.Rothko.IRegistryKey testRunnerKey, string testRunnerName) {
            // FriendlyName falls back to the registry key's name.
            string name = (string)testRunnerKey.GetValue("FriendlyName", testRunnerName);
            string assemblyPath = (string)testRunnerKey.GetValue("AssemblyPath");

            string typeName = (string)testRunnerKey.GetValue("TypeName");
            string typeNameResident = (string)testRunnerKey.GetValue("TypeName_Resident");
            string type;
            TestRunnerType testRunnerType = TestRunnerType.None;
            // TypeName_Resident takes precedence when both values exist. When neither exists, the
            // type name stays null and the runner type is None.
            if (typeNameResident != null) {
                type = typeNameResident;
                testRunnerType = TestRunnerType.Resident;
            }
            else if (typeName != null) {
                type = typeName;
                testRunnerType = TestRunnerType.AppDomain;
            }
            else {
                type = null;
            }

            int priority;
            string priorityText = (string)testRunnerKey.GetValue(null);
            // A missing or empty default value gives priority -1, which sorts before any
            // non-negative priority.
            if (priorityText == null || priorityText.Length == 0) {
                priority = -1;
            }
            else {
                try {
                    priority = int.Parse(priorityText);
                }
                catch (FormatException) {
                    Trace.WriteLine($"Expected an integer not '{priorityText}' at '{testRunnerKey.Name}'");
                    return null;
                }
            }

            var tfn = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName");
            var tfnDirectory = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName_Directory");
            var tfnReference = (string)testRunnerKey.GetValue("TargetFrameworkAssemblyName_Reference");
            TargetFrameworkInfo targetFramework;
            TargetResolution targetResolution;
            // The precedence is the _Directory value, then the _Reference value, then the plain
            // value.
            if (tfnDirectory != null) {
                targetFramework = toTargetFramework(tfnDirectory);
                targetResolution = TargetResolution.Directory;
            }
            else if (tfnReference != null) {
                targetFramework = toTargetFramework(tfnReference);
                targetResolution = TargetResolution.Reference;
            }
            else {
                switch (tfn) {
                case null:
                    // With no plain value, the key name itself is parsed as the assembly name. For
                    // example, key nunit.framework gives that name with no version.
                    targetFramework = toTargetFramework(testRunnerName);
                    targetResolution = TargetResolution.Hybrid;
                    break;
                case "*":
                    // A value of * means the runner has no target framework.
                    targetFramework = null;
                    targetResolution = TargetResolution.None;
                    break;
                default:
                    targetFramework = toTargetFramework(tfn);
                    targetResolution = TargetResolution.Hybrid;
                    break;
                }
            }

            var testRunnerInfo = new TestRunnerInfo(name, assemblyPath, type, testRunnerType, targetFramework, targetResolution, priority);

            string apartmentStateText = (string)testRunnerKey.GetValue("ApartmentState");
            if (apartmentStateText != null) {
                testRunnerInfo.ApartmentState = (ApartmentState)Enum.Parse(typeof(ApartmentState), apartmentStateText);
            }

            // RuntimeVersion and ApplicationRuntimeVersion are set only from the registry.
            // Application paths are stored as written, without the directory resolution that Load
            // applies.
            testRunnerInfo.RuntimeVersion = (string)testRunnerKey.GetValue("RuntimeVersion");
            testRunnerInfo.Application = (string)testRunnerKey.GetValue("Application");
            testRunnerInfo.Application86 = (string)testRunnerKey.GetValue("Application86");
            testRunnerInfo.ApplicationName = (string)testRunnerKey.GetValue("ApplicationName");
            testRunnerInfo.ApplicationRuntimeVersion = (string)testRunnerKey.GetValue("ApplicationRuntimeVersion");
            return testRunnerInfo;
        }

        static TargetFrameworkInfo toTargetFramework(string targetFrameworkAssemblyName) {
            return new TargetFrameworkInfo(targetFrameworkAssemblyName);
        }

        /// <summary>
        /// AssemblyPath and AssemblyFullPath receive the same value. Create passes the registry
        /// path in unchanged.
        /// </summary>
        public TestRunnerInfo(string name, string assemblyFullPath, string typeName, TestRunnerType testRunnerType, TargetFrameworkInfo targetFramework, TargetResolution targetResolution, int priority) {
            Name = name;
            AssemblyPath = assemblyFullPath;
            AssemblyFullPath = assemblyFullPath;
            TypeName = typeName;
            TestRunnerType = testRunnerType;
            TargetFramework = targetFramework;
            TargetResolution = targetResolution;
            Priority = priority;
        }
    }
}
