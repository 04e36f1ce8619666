/*
 * Locates an installed mocking tool through the registry and rewrites a process launch so the
 * target runs under that tool's TMockRunner.exe. Find reads TypeMockInfo from the registry and
 * builds an instance only once IsInstalled accepts it. Callers then use IsCompatible to check the
 * tool and runtime versions, and RunWithTypeMock to redirect a ProcessStartInfo. EnableProfiler
 * switches the CLR profiler environment variables for the tool's profiler GUID. File-system checks
 * go through replaceable delegates, and the registry and admin checks go through the virtual
 * DefaultUtilities members held in Utilities.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using AlneRio.TestRunner;
using System.Collections.Specialized;

namespace AlneRio.Services {
    public class TypeMockUtilities {
        public const string TYPEMOCK_PROFILER = "{B146457E-9AED-4624-B1E5-968D274416EC}";

        /// <summary>
        /// Shadows System.IO.Directory inside this class. The internal delegate can be reassigned
        /// to change how existence checks behave.
        /// </summary>
        static class Directory {
            static internal Func<string,bool> Exists = path => System.IO.Directory.Exists(path);
        }

        static class File {
            static internal Func<string,bool> Exists = path => System.IO.File.Exists(path);
        }

        public class TypeMockInfo {
            public string InstallDir;
            public string CurrentVersion;
            
            /// <summary>
            /// Returns null when the key can't be opened. Otherwise either value may still be null,
            /// which IsInstalled reports.
            /// </summary>
            public static TypeMockInfo FindInRegistry() {
                using (RegistryKey key = RegistryUtilities.OpenSoftware32Key(true, @"TypeMock\TypeMock.NET")) {
                    if (key == null) {
                        return null;
                    }
                    TypeMockInfo info = new TypeMockInfo();
                    info.InstallDir = (string)key.GetValue("InstallDir");
                    info.CurrentVersion = (string)key.GetValue("CurrentVersion");
                    return info;
                }
            }
        }

        public class DefaultUtilities
        {
            public virtual bool IsAdministrator() {
                WindowsPrincipal curPrincipal =
                    new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return curPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            /// <summary>
            /// Returns false when the subkey is missing. A null valueName checks the key's default
            /// value.
            /// </summary>
            public virtual bool RegistryValueExists(RegistryKey key, string subKeyName, string valueName) {
                using(RegistryKey subkey = key.OpenSubKey(subKeyName)) {
                    if (subkey == null) {
                        return false;
                    }
                    return subkey.GetValue(valueName) != null;
                }                
            }
        }

        TypeMockInfo typeMockInfo;

        public static TypeMockUtilities Find(IWarningListener warningListener) {
            TypeMockInfo typeMockInfo = TypeMockInfo.FindInRegistry();                        
                        
            if (!IsInstalled(typeMockInfo, warningListener)) {
                return null;
            }

            return new TypeMockUtilities(typeMockInfo);
        }

        public TypeMockUtilities(TypeMockInfo typeMockInfo) : this(typeMockInfo, new DefaultUtilities()) {
            this.typeMockInfo = typeMockInfo;
        }

        internal DefaultUtilities Utilities = new DefaultUtilities();

        public TypeMockUtilities(TypeMockInfo typeMockInfo, DefaultUtilities utilities) {
            this.typeMockInfo = typeMockInfo;
            this.Utilities = utilities;
        }

        /// <summary>
        /// Maps a coverage tool version to a profiler name: 1.3.5 gives "NCover1.3", 1.5.8 gives
        /// "NCover" and 3.0 gives "NCover2.0". 1.4 falls in no range and returns null.
        /// </summary>
        public static string FindNCoverProfilerName(Version version) {
            if (version >= new Version("1.3") && version <= new Version("1.3.65535")) {
                return "NCover1.3";
            } else if (version >= new Version("1.5") && version < new Version("2.0")) {
                return "NCover";
            } else if (version >= new Version("2.0")) {
                return "NCover2.0";
            }
            return null;
        }
        /// <summary>
        /// The first check applies only when ncoverVersion is at least 3.0.0 and the tool is older
        /// than 6.0.3. It passes if the CLSID is registered for the current user or the user is an
        /// administrator. The second check rejects "v4." targets with tool versions up to 6.0.2:
        /// for example, 6.0.2 with "v4.0.30319" writes a warning and returns false. CurrentVersion
        /// must parse as a Version or the constructor throws.
        /// </summary>
        public bool IsCompatible(IWarningListener warningListener, Version ncoverVersion, string targetVersion, bool is32Bit) {
            Version typeMockVersion = new Version(typeMockInfo.CurrentVersion);
            if (ncoverVersion >= new Version("3.0.0") && typeMockVersion < new Version("6.0.3")) {
                if (!existsForLocalUser("{9721F7EB-5F92-447C-9F75-79278052B7BA}", is32Bit)) {
                    bool isAdministrator = Utilities.IsAdministrator();
                    if (!isAdministrator) {
                        warningListener.WriteLine("Typemock Isolator 6.0.3 or greater is required to run with NCover as a non-admin user.");
                        warningListener.WriteLine("(Close Visual Studio and 'Shift + right-click > Run as administrator' on shortcut)");                        
                        return false;
                    }                    
                }
            }
            if (targetVersion.StartsWith("v4.")) {
                Version typeMockInfosVersion = new Version(typeMockInfo.CurrentVersion);
                if (typeMockInfosVersion <= new Version("6.0.2")) {
                    warningListener.WriteLine("Typemock Isolator 6.0.3 or greater is required to run with NCover on .NET 4.0.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds Software\Classes, adds Wow6432Node when is32Bit is false, then appends
        /// CLSID\{clsid}\InprocServer32. It then checks that key's default value under the current
        /// user's hive.
        /// </summary>
        bool existsForLocalUser(string clsid, bool is32Bit) {            
            string key = @"Software\Classes";
            if (!is32Bit) {                
                key = Path.Combine(key, "Wow6432Node");
            }
            key = Path.Combine(key, string.Format(@"CLSID\{0}\InprocServer32", clsid));
            return Utilities.RegistryValueExists(Microsoft.Win32.Registry.CurrentUser, key, null);            
        }

        /// <summary>
        /// Returns false without touching startInfo if the runner isn't found. Otherwise the
        /// original program becomes a quoted argument: FileName a.exe with Arguments /x and
        /// profiler P becomes the runner with -link P -first "a.exe" /x.
        /// </summary>
        public bool RunWithTypeMock(
            ProcessStartInfo startInfo, string profiler, bool is32Bit, IWarningListener warningListener) {
            string tmockRunnerPath = FindTMockRunner(is32Bit, warningListener);
            if (tmockRunnerPath == null)
                return false;

            string quotedStartInfoFileName = "\"" + startInfo.FileName + "\"";

            startInfo.FileName = tmockRunnerPath;
            startInfo.Arguments = String.Format(
                "-link {0} -first {1} {2}", profiler, quotedStartInfoFileName, startInfo.Arguments);

            // Make sure the profiler is not enabled for the parent process.
            EnableProfiler(startInfo.EnvironmentVariables, false);
            return true;
        }

        /// <summary>
        /// Returns null after writing a warning when a required directory or the runner executable
        /// is missing.
        /// </summary>
        public string FindTMockRunner(bool is32Bit, IWarningListener warningListener) {
            string installDir = typeMockInfo.InstallDir;

            if (!is32Bit) {
                String version = typeMockInfo.CurrentVersion;

                // TypeMock 5.x does NOT have 64-bit build as a separate installation.
                if (new Version(version) < new Version("5.0.0")) {
                    // Below 5.0.0 the 64-bit directory is derived by dropping " (x86)" from the
                    // install path, so C:\Program Files (x86)\T becomes C:\Program Files\T. The
                    // derived directory must exist.
                    installDir = installDir.Replace(" (x86)", "");
                    if (!Directory.Exists(installDir)) {
                        warningListener.WriteLine("Couldn't find Typemock Isolator 64-bit at: " + installDir);
                        warningListener.WriteLine("Please ensure that 64-bit version is installed.");
                        return null;
                    }
                }
            }

            string tmockRunnerPath = Path.Combine(installDir, "TMockRunner.exe");

            if (!File.Exists(tmockRunnerPath)) {
                warningListener.WriteLine("Couldn't find TMockRunner application at: " + tmockRunnerPath);
                return null;
            }

            return tmockRunnerPath;
        }

        /// <summary>
        /// Enabling sets COR_PROFILER to the tool's GUID and turns profiling on. Disabling sets
        /// COR_ENABLE_PROFILING to 0x0 only when COR_PROFILER already names that GUID, compared
        /// case-insensitively by upper-casing. COR_PROFILER itself is left in place, and other
        /// profilers are untouched.
        /// </summary>
        public static void EnableProfiler(StringDictionary environmentVariables, bool enable) {
            if (enable) {
                environmentVariables["COR_PROFILER"] = TYPEMOCK_PROFILER;
                environmentVariables["COR_ENABLE_PROFILING"] = "0x1";
            } else {
                string cprofiler = environmentVariables["COR_PROFILER"];
                if (cprofiler != null &&
                    cprofiler.ToUpper(CultureInfo.InvariantCulture) == TYPEMOCK_PROFILER) {
                    environmentVariables["COR_ENABLE_PROFILING"] = "0x0";
                }
            }
        }

        /// <summary>
        /// A null info or a missing install directory fails without a warning. A missing InstallDir
        /// or CurrentVersion value also writes a warning.
        /// </summary>
        public static bool IsInstalled(TypeMockInfo typeMockInfo, IWarningListener warningListener) {
            if (typeMockInfo == null) {
                return false;
            }

            string installDir = typeMockInfo.InstallDir;
            if (installDir == null) {
                warningListener.WriteLine("Couldn't find Typemock Isolator's 'InstallDir' registry entry.");                                
                return false;
            }

            if (!Directory.Exists(installDir)) {
                return false;
            }

            String version = typeMockInfo.CurrentVersion;
            if (version == null) {
                warningListener.WriteLine("Couldn't find Typemock Isolator's 'CurrentVersion' registry entry.");
                return false;
            }

            return true;
        }

    }
}
