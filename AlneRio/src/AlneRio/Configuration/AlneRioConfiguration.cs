/*
 * Builds the list of available test runners by merging three sources into one name-keyed
 * dictionary: the machine-wide registry key, the per-user registry key, and *.tdnet XML files in
 * the directory that holds the executing assembly. The sources are read in that order. A later
 * entry with the same name replaces an earlier one, so user entries override machine entries and
 * directory files override both. Registry entries become TestRunnerInfo through
 * TestRunnerInfo.Create and files through TestRunnerInfo.Load. The merged runners are stored
 * sorted by Priority, then by name.
 */
namespace AlneRio.Configuration {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;
    using Internal.Rothko;

    [XmlRoot("configuration")]
    public class AlneRioConfiguration {
        /// <summary>
        /// Relative key path that is appended under Software\ in both the machine and the user
        /// hive.
        /// </summary>
        public const string RegistryName = @"TortaTec\AlneRio.NET\TestRunners";

        static AlneRioConfiguration instance;
        public TestRunnerInfo[] TestRunners;

        public static AlneRioConfiguration Create() {
            var registry = new Registry();
            // A pointer size of 8 bytes means the current process is 64-bit.
            bool is64Bit = (Marshal.SizeOf(typeof(IntPtr)) == 8);
            var directory = GetExecutingAssemblyDirectory();
            return new AlneRioConfiguration(registry, RegistryName, is64Bit, directory: directory);
        }

        public AlneRioConfiguration(IRegistry registry, string registryName, bool is64Bit, IDirectoryInfo directory = null) {
            var testRunnerDictionary = new Dictionary<string, TestRunnerInfo>();
            // In a 64-bit process the machine-wide key is read under the Wow6432Node branch.
            addTestRunners(testRunnerDictionary, registry.LocalMachine, @"Software\" + (is64Bit ? @"Wow6432Node\" : "") + registryName);
            addTestRunners(testRunnerDictionary, registry.CurrentUser, @"Software\" + registryName);
            if (directory != null) {
                addTestRunners(testRunnerDictionary, directory);
            }
            // Registry runners with no priority get -1, so they sort ahead of runners with
            // priority 0. Equal priorities are ordered by name.
            this.TestRunners =
                (from kv in testRunnerDictionary
                orderby kv.Value.Priority, kv.Key
                select kv.Value)
                .ToArray();
        }

        static IDirectoryInfo GetExecutingAssemblyDirectory() {
            // EscapedCodeBase is a URI, so Uri.LocalPath turns it into a file path before its
            // directory is taken.
            return new Internal.Rothko.DirectoryInfo(
                Path.GetDirectoryName(
                   new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath));
        }

        static void addTestRunners(Dictionary<string, TestRunnerInfo> testRunnerDictionary, IDirectoryInfo directory) {
            foreach (var file in directory.EnumerateFiles("*.tdnet")) {
                var testRunnerInfo = TestRunnerInfo.Load(file, targetFramework: null);
                if (testRunnerInfo != null) {
                    // The runner is keyed by the file name without its extension, so Foo.tdnet is
                    // stored as Foo. A malformed file throws from Load, and the exception is not
                    // caught here.
                    var testRunnerName = Path.GetFileNameWithoutExtension(file.Name);
                    testRunnerDictionary[testRunnerName] = testRunnerInfo;
                }
            }
        }

        static void addTestRunners(Dictionary<string, TestRunnerInfo> testRunnerDictionary, IRegistryKey rootRegistryKey, string testRunnersName) {
            // A null key means the branch is absent and nothing is added. The key is disposed in
            // either case.
            using (IRegistryKey testRunnersKey = rootRegistryKey.OpenSubKey(testRunnersName)) {
                if (testRunnersKey != null) {
                    addTestRunners(testRunnersKey, testRunnerDictionary);
                }
            }
        }

        static void addTestRunners(IRegistryKey testRunnersKey, Dictionary<string, TestRunnerInfo> testRunnerDictionary) {
            foreach (string testRunnerName in testRunnersKey.GetSubKeyNames()) {
                using (IRegistryKey testRunnerKey = testRunnersKey.OpenSubKey(testRunnerName)) {
                    // Create returns null for a key whose priority isn't an integer, and that
                    // runner is skipped.
                    var testRunnerInfo = TestRunnerInfo.Create(testRunnerKey, testRunnerName);
                    if (testRunnerInfo != null) {
                        testRunnerDictionary[testRunnerName] = testRunnerInfo;
                    }
                }
            }
        }
    }
}
