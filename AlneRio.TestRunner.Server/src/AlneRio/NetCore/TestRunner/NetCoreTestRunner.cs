/*
 * Runs the tests of one assembly in a separate test-runner process and turns that process's output
 * into listener calls. The runner is either the .NET Framework executable started directly or the
 * .NET Core DLL started through "dotnet exec". run reads the project file to pick the assembly and
 * target framework, builds the command line and environment, and starts the process with
 * redirected streams. It reads standard output and standard error concurrently through
 * StreamToTestListener, can attach the Visual Studio debugger, and waits for both streams and the
 * exit. A wrapping ResultListener records results so the final TestRunState can be returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using EnvDTE80;
using AlneRio.Framework;
using AlneRio.Framework.Resident;
using AlneRio.TestRunner;
using AlneRio.Utilities;

namespace AlneRio.NetCore.TestRunner {
    public class NetCoreTestRunner : MarshalByRefObject, IResidentTestRunner {
        /// <summary>
        /// Both runner paths are resolved once, during type initialization; an exception from
        /// either lookup surfaces as a TypeInitializationException instead of inside Run.
        /// </summary>
        public static string NetFrameworkTestRunnerAssemblyFile = getTestRunnerAssemblyFile(DevUtilities.NetDevPath, "AlneRio.NetCore.AdHoc.exe");
        public static string NetCoreTestRunnerAssemblyFile = getTestRunnerAssemblyFile(DevUtilities.NetCoreDevPath, "AlneRio.NetCore.AdHoc.dll");

        /// <summary>
        /// Runner name attached to each result when no testRunner argument was given.
        /// </summary>
        const string TestRunnerAssemblyName = "AlneRio.NetCore.AdHoc";

        // https://github.com/dotnet/corefx/blob/f569ae96191c5aa2376a19411dded6a9754d2fe5/src/System.Runtime.Loader/src/System/Runtime/Loader/AssemblyLoadContext.cs#L28
        const string Managed_CoreCLR = "{2E36F1D4-B23C-435D-AB41-18E608940038}";
        /// <summary>
        /// Debug engine ID used when the tested assembly is not detected as .NET Core.
        /// </summary>
        const string Managed = "{449EC4CC-30D2-4032-9256-EE18EB41B62B}";

        /// <summary>
        /// "net" or "netcore" selects the matching build output in run; any other value, including
        /// null, keeps the given assembly and the project's first framework.
        /// </summary>
        string preferredFramework;
        /// <summary>
        /// When non-null, replaces the project's framework, but only for the .NET Framework runtime
        /// settings.
        /// </summary>
        string runtimeFramework;
        /// <summary>
        /// Optional runner name, forwarded as -testRunner and used as the TestRunnerName of every
        /// result.
        /// </summary>
        string testRunner;
        /// <summary>
        /// When true, the child is started with -waitfordebugger and the debugger is attached to
        /// it.
        /// </summary>
        bool debug;

        /// <summary>
        /// Automation object taken from the "DTE" AppDomain data; it is only used when debug is
        /// true.
        /// </summary>
        DTE2 dte;

        /// <summary>
        /// The chained parameterless constructor runs first and reads "framework", "debug" and
        /// "DTE" from AppDomain data. The assignments here then overwrite preferredFramework with
        /// the argument, even when that argument is null.
        /// </summary>
        public NetCoreTestRunner(string preferredFramework = null, string runtimeFramework = null, string testRunner = null) : this() {
            this.preferredFramework = preferredFramework;
            this.runtimeFramework = runtimeFramework;
            this.testRunner = testRunner;
        }

        public NetCoreTestRunner() {
            // preferredFramework is still null at this point in both construction paths, so the
            // value always comes from the domain's "framework" data.
            preferredFramework = preferredFramework ?? (string)AppDomain.CurrentDomain.GetData("framework");
            debug = findDebugStatus();
            dte = findDTE();
        }

        /// <summary>
        /// Any value that is not a boxed bool, including a missing entry, means no debugging.
        /// </summary>
        static bool findDebugStatus() {
            object debug = AppDomain.CurrentDomain.GetData("debug");
            if(debug is bool) {
                return (bool)debug;
            }
            return false;
        }

        /// <summary>
        /// A missing entry yields null; data of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        static DTE2 findDTE() {
            return (DTE2)AppDomain.CurrentDomain.GetData("DTE");
        }

        /// <summary>
        /// Looks first beside the executing assembly, which is the published layout, and then under
        /// devPath. devPath from DevUtilities is already absolute, so Path.Combine returns it
        /// unchanged in that step. Throws when neither file exists, naming the second path.
        /// </summary>
        private static string getTestRunnerAssemblyFile(string devPath, string fileName) {
            var dir = getDirectory(Assembly.GetExecutingAssembly());
            var resultFile = Path.Combine(dir, fileName);
            if(File.Exists(resultFile)) {
                // Published
                return resultFile;
            }

            // Development
            dir = Path.Combine(dir, devPath);
            dir = Path.GetFullPath(dir);
            resultFile = Path.Combine(dir, fileName);
            if(File.Exists(resultFile)) {
                return resultFile;
            }

            throw new Exception("Couldn't find assembly file at: " + resultFile);
        }

        private static string getDirectory(Assembly assembly) {
            // EscapedCodeBase is a URI; Uri.LocalPath turns escaped characters such as %20 back
            // into a file-system path.
            var executingAssemblyFile = new Uri(assembly.EscapedCodeBase).LocalPath;
            return Path.GetDirectoryName(executingAssemblyFile);
        }

        /// <summary>
        /// Any exception from run, including failures to start the process or attach the debugger,
        /// is written to the listener as an error with a help text. The run then reports
        /// TestRunState.Error instead of throwing.
        /// </summary>
        public TestRunState Run(ITestListener testListener, string assemblyFile, string cref) {
            try {
                return run(testListener, assemblyFile, cref);
            } catch(Exception e) {
                var message = formatExceptionMessage(e);
                testListener.WriteLine(message, Category.Error);
                return TestRunState.Error;
            }
        }

        private static string formatExceptionMessage(Exception e) {
            return string.Format(
                @"Something went wrong. :( You can visit the following location (in an external browser) for help resolving the issue:

Exception was reported by .NET Core / .xproj test runner #25
https://issues.example/testrunner/issues/25

{0}

Please do report this exception! (see above)",
                e);
        }

        /// <summary>
        /// The unguarded worker that Run wraps.
        /// </summary>
        public TestRunState run(ITestListener testListener, string assemblyFile, string cref) {
            var project = ProjectCsproj.LoadForAssembly(assemblyFile);
            string framework;
            try {
                // "net" and "netcore" replace assemblyFile with that framework's output under
                // bin\Debug. Otherwise the given assemblyFile is kept and the framework is
                // whichever one the project lists first, which can be null.
                switch(preferredFramework) {
                case "net":
                    assemblyFile = project.GetNetFrameworkAssemblyFile(out framework);
                    break;
                case "netcore":
                    assemblyFile = project.GetNetCoreAssemblyFile(out framework);
                    break;
                default:
                    framework = project.GetFirstFramework();
                    break;
                }
            } catch(ProjectCsprojException e) {
                testListener.WriteLine(e.Message, Category.Error);
                return TestRunState.Error;
            }

            string frameworkOrRuntimeFramework;
            // Example: runtimeFramework "net46" with project framework "net451" sets
            // ComPlus_Version and TargetFrameworkName from net46.
            if(runtimeFramework != null) {
                // Testing scenario
                frameworkOrRuntimeFramework = runtimeFramework;
            } else {
                frameworkOrRuntimeFramework = framework;
            }

            ProcessStartInfo startInfo;
            string debugEngine;
            // The runtime is chosen by whether a .deps.json file sits beside the final
            // assemblyFile, not by preferredFramework. The debug engine is chosen together with it
            // so the two always match.
            if(NetCoreUtilities.IsNetCoreAssembly(assemblyFile)) {
                startInfo = createNetCoreStartInfo(assemblyFile, cref, testRunner, debug);
                debugEngine = Managed_CoreCLR;
            } else {
                startInfo = createNetFrameworkStartInfo(frameworkOrRuntimeFramework, assemblyFile, cref, testRunner, debug);
                debugEngine = Managed;
            }

            // Redirecting streams requires UseShellExecute to be false. Standard input is
            // redirected as well, but nothing is written to it here.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardInput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            var resultListener = new ResultListener(testListener);
            // From here on, all output and results go through resultListener, so its TestRunState
            // reflects every reported result.
            testListener = resultListener;
            using(Process process = Process.Start(startInfo)) {

                // Start listening on stdout/stderr before attaching debugger (which seems to cause an exception)
                // AlneRio.NetCore.AdHoc writes errors to standard error.
                string testRunnerName = testRunner ?? TestRunnerAssemblyName;
                // Both streams are read concurrently; reading only one could stall the child once
                // it fills the other stream's pipe buffer.
                var standardOutputTask = StreamToTestListener.ProcessMessagesAsync(process.StandardOutput, testListener, Category.Output, testRunnerName);
                var standardErrorTask = StreamToTestListener.ProcessMessagesAsync(process.StandardError, testListener, Category.Error, testRunnerName);

                if(debug) {
                    // Debug managed code from within unmanaged VS Integration project.
                    // Inspired by: https://github.com/Microsoft/vscode-csharp/pull/13
                    var attached = new ManagedDebugger(dte, debugEngine);
                    // The child waits for this attach because it was started with
                    // -waitfordebugger.
                    attached.Attach(process.Id);
                }

                var tasks = new Task[] { standardOutputTask, standardErrorTask };
                // Waiting for both readers to reach end of stream ensures every result line has
                // been handled before the state is read.
                Task.WaitAll(tasks);

                process.WaitForExit();
                // Example: one passed and one failed test give Failure; output with no test
                // results gives NoTests.
                return resultListener.TestRunState;
            }
        }

        /// <summary>
        /// Passes everything on and keeps the outcome: a failure, else a pass, else no tests.
        /// </summary>
        class ResultListener : ITestListener {
            readonly ITestListener testListener;
            bool passed, failed;

            public ResultListener(ITestListener testListener) {
                this.testListener = testListener;
            }

            public TestRunState TestRunState {
                // Only Passed and Failed states set the flags, so a run in which every test was
                // ignored reports NoTests.
                get { return failed ? TestRunState.Failure : passed ? TestRunState.Success : TestRunState.NoTests; }
            }

            public void WriteLine(string text, Category category) {
                testListener.WriteLine(text, category);
            }

            public void TestFinished(TestResult summary) {
                // The flags only ever turn on, so a single failure anywhere in the run stays a
                // failure.
                failed |= summary.State == TestState.Failed;
                passed |= summary.State == TestState.Passed;
                testListener.TestFinished(summary);
            }

            public void TestResultsUrl(string resultsUrl) {
                testListener.TestResultsUrl(resultsUrl);
            }
        }

        /// <summary>
        /// Builds -assemblyFile and -cref, then -testRunner and -waitfordebugger when they apply,
        /// for the runner executable. The runtime is chosen through environment variables, not
        /// arguments.
        /// </summary>
        private ProcessStartInfo createNetFrameworkStartInfo(string framework, string assemblyFile, string cref, string testRunner, bool debug) {
            var arguments = "-assemblyFile:" + quote(assemblyFile);
            arguments += " -cref:" + quote(cref);
            if(testRunner != null) {
                arguments += " -testRunner:" + quote(testRunner);
            }

            if(debug) {
                arguments += " -waitfordebugger";
            }

            var startInfo = new ProcessStartInfo(NetFrameworkTestRunnerAssemblyFile, arguments);
            // ComPlus_Version selects the CLR version the runner process loads.
            startInfo.EnvironmentVariables["ComPlus_Version"] = getVersionForTFM(framework);
            var frameworkName = getFrameworkNameFromTFM(framework);
            if(frameworkName != null) {
                // Example: "net451" sets ".NETFramework,Version=v4.5.1".
                startInfo.EnvironmentVariables["TargetFrameworkName"] = frameworkName.FullName;
            }
            return startInfo;
        }

        // https://github.com/dotnet/core-setup/blob/a78b2e2a92acff202993336a557073217c6c5544/src/corehost/cli/error_codes.h#L14
        // https://github.com/dotnet/coreclr/blob/91888b3a0f9e3ea3e097659dddd0a349d0575119/src/debug/di/process.cpp#L3687
        // https://github.com/dotnet/coreclr/blob/1bc8de6c7be5277767afd36b7102e7f1077dcff8/src/vm/debugdebugger.cpp#L729
        // https://github.com/OmniSharp/omnisharp-vscode/pull/629
        private static string getVersionForTFM(string tfm) {
            // net2x and net3x both run on CLR 2.0, so they share a version string. Example:
            // "net35" gives v2.0.50727, "net462" gives v4.0.30319, and "netcoreapp1.0" throws.
            if(tfm.StartsWith("net2")) {
                return "v2.0.50727";
            } else if(tfm.StartsWith("net3")) {
                return "v2.0.50727";
            } else if(tfm.StartsWith("net4")) {
                return "v4.0.30319";
            }

            throw new Exception("Unknown framework: " + tfm);
        }

        // https://github.com/NuGet/NuGet.Client/blob/615b7adc495e33572a65e8de8a47b28b71f164e4/src/NuGet.Core/NuGet.Frameworks/TargetFrameworkInformation.cs#L43
        // https://docs.microsoft.com/en-us/nuget/schema/target-frameworks
        private static FrameworkName getFrameworkNameFromTFM(string tfm) {
            // Based on code from https://github.com/NuGet/NuGet.Client
            // https://github.com/NuGet/NuGet.Client/blob/1a4139d3c6410117eed0e86d53658d206b8eefe0/src/NuGet.Core/NuGet.Frameworks/NuGetFramework.cs
            var match = Regex.Match(tfm, @"^(net)([0-9])([0-9])([0-9])?$", RegexOptions.Singleline);
            if(!match.Success) {
                throw new Exception("Unknown TFM: " + tfm);
            }

            var txtFrameworkPart = match.Groups[1].Value;
            var versionPart1 = match.Groups[2].Value;
            var versionPart2 = match.Groups[3].Value;
            var versionPart3 = match.Groups[4].Value;

            string frameworkName;
            switch(txtFrameworkPart) {
            case "net":
                frameworkName = ".NETFramework";
                break;
            default:
                throw new Exception("Unknown identifier: " + txtFrameworkPart);
            }

            Version version;
            // An unmatched optional group yields an empty string, not null, hence the
            // IsNullOrEmpty test.
            if(string.IsNullOrEmpty(versionPart3)) {
                var versionStr = versionPart1 + "." + versionPart2;
                version = new Version(versionStr);
            } else {
                var versionStr = versionPart1 + "." + versionPart2 + "." + versionPart3;
                version = new Version(versionStr);
            }
            return new FrameworkName(frameworkName, version);
        }

        /// <summary>
        /// Produces "dotnet exec [--runtimeconfig f] [--depsfile f] --additionalprobingpath
        /// packages runner.dll" followed by the runner arguments. Options before the runner path go
        /// to the host; those after it go to the runner.
        /// </summary>
        private ProcessStartInfo createNetCoreStartInfo(string assemblyFile, string cref, string testRunner, bool debug) {
            // https://github.com/dotnet/cli/commit/c93f4a86f6491fd332e60f02c1856c2993447b22
            var arguments = "exec";

            // ChangeExtension replaces ".dll", so P.dll gives P.runtimeconfig.json. Each host
            // option is added only when its file exists.
            var runtimeconfigFile = Path.ChangeExtension(assemblyFile, "runtimeconfig.json");
            if(File.Exists(runtimeconfigFile)) {
                // Currently dnx uses '\"' unlike .NET Framework.
                arguments += " --runtimeconfig " + quote(runtimeconfigFile);
            }

            var depsFile = Path.ChangeExtension(assemblyFile, "deps.json");
            if(File.Exists(depsFile)) {
                arguments += " --depsfile " + quote(depsFile);
            }

            // Lets the host resolve dependencies named in the deps file from the NuGet package
            // cache.
            arguments += " --additionalprobingpath " + quote(NuGetUtilities.PackagesDirectory);
            arguments += " " + quote(NetCoreTestRunnerAssemblyFile);
            arguments += " -assemblyFile:" + quote(assemblyFile);
            arguments += " -cref:" + quote(cref);
            if(testRunner != null) {
                arguments += " -testRunner:" + quote(testRunner);
            }

            if(debug) {
                arguments += " -waitfordebugger";
            }

            return new ProcessStartInfo(@"dotnet", arguments);
        }

        /// <summary>
        /// Escapes a value for the Windows command-line parser and wraps it in double quotes; null
        /// becomes "". Backslashes directly before a quote are doubled and the quote is escaped, so
        /// a\"b becomes "a\\\"b". Trailing backslashes are doubled, so C:\dir\ becomes "C:\dir\\"
        /// and the closing quote is not escaped.
        /// </summary>
        static string quote(string runtimeconfig) {
            var escaped = Regex.Replace(runtimeconfig ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        public void Abort() {
        }
    }
}
