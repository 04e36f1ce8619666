/*
 * Runs tests in a child process started under an installed profiler and then opens the trace. Run
 * takes the first profiler found and deletes any old trace named after the assembly. traceRun
 * builds the command line that ProcessInvoker prepares for OutOfProc.Run, but has the profiler
 * start it for CPU profiling, always as a 32-bit process. In the child, OutOfProc.Run reconnects
 * to the listeners by URL and runs ServerTestRunner, so results come back through the listeners.
 * If a trace file exists afterwards, it is opened in the profiler's browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;

using JetBrains.dotTrace.Integration;

using AlneRio.Framework;
using AlneRio.Services;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;

namespace AlneRio.TestRunner.Profilers {
    public class DotTraceTestRunner
        : Component, ITestRunner, IDynamicTestRunner {

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetEnvironmentVariable(
            string lpName, string lpValue);

        /// <summary>
        /// Non-null only while the profiled process runs, so Abort can kill it.
        /// </summary>
        InstalledProfiler runningProfiler;

        public bool Available {
            get {
                // Compared with one runtime version string before any profiler lookup.
                if (System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion() == "v1.0.3705") {
                    return false;
                }

                InstalledProfiler profiler = findProfiler();
                if (profiler == null) {
                    return false;
                }

                return true;
            }
        }

        public TestRunResult Run(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath) {

            InstalledProfiler profiler = findProfiler();
            if (profiler == null) {
                Trace.WriteLine("Couldn't find dotTrace profiler.");
                // Nothing is run without a profiler, and null is returned instead of a result.
                return null;
            }
            // Tests.dll gives Tests.dll.dtc; deleting a stale file first means the check after the
            // run sees only this run's trace.
            string traceFile = assemblyPath + ".dtc";
            if (File.Exists(traceFile)) {
                File.Delete(traceFile);
            }
            TestRunResult result = traceRun(
                testListener, traceListener, assemblyPath, testPath, profiler, traceFile);
            if (File.Exists(traceFile)) {
                profiler.Browse(traceFile, /* direct */ false);
            }
            return result;
        }

        TestRunResult traceRun(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath,
            InstalledProfiler profiler,
            string traceFile) {

            string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
            string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

            // The order must match RunDelegate, since the child calls OutOfProc.Run with these
            // values.
            object[] args = new object[] {
                testListenerUrl,
                traceListenerUrl,
                assemblyPath,
                testPath,
                /* testRunnerConfigPath */ null
            };

            MethodInfo method = new RunDelegate(OutOfProc.Run).Method;

            var anyCpuService = (AnyCpuService)GetService(typeof(AnyCpuService));
            bool spawn32bitProcess = anyCpuService.Is32Bit(assemblyPath);

            // Whatever the service reports, the child ends up 32-bit; the note is written only
            // when the switch is forced.
            if (!spawn32bitProcess) {
                traceListener.WriteLine("Executing dotTrace profiler in 32-bit process.", Category.Info);
                traceListener.WriteLine("", Category.Info);
                spawn32bitProcess = true;
            }

            using (var invoker = new ProcessInvoker(
                spawn32bitProcess, /* configFile */ null, method, args)) {

                try {
                    ProcessStartInfo startInfo = invoker.StartInfo;

                    // Force test runner to use the framework that has been installed.
                    SetEnvironmentVariable("ComPlus_Version",
                        System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion());

                    // Only FileName and Arguments of the start info are used, since the profiler
                    // starts this command line; the start info's environment is not passed on.
                    string command = "\"" + startInfo.FileName + "\" " + startInfo.Arguments;
                    string dir = Path.GetDirectoryName(assemblyPath);
                    runningProfiler = profiler;
                    // The profiled process runs in the assembly's folder and writes to traceFile.
                    runningProfiler.StartCPU(
                        command, dir, traceFile, true, true, false);
                    runningProfiler.WaitForExit();
                } catch (Exception ex) {
                    Trace.WriteLine(ex);
                    throw;
                }
                finally {
                    // Cleared on success or failure, so a later Abort does nothing.
                    runningProfiler = null;
                }

                // Reported as executed and successful once the profiled process has run; test
                // outcomes reach the IDE through the remoted listeners.
                TestRunResult result = new TestRunResult();
                result.IsExecuted = true;
                result.IsSuccess = true;
                return result;
            }
        }

        public InstalledProfiler findProfiler() {
            // Only the first profiler from Gather is used; a null or empty list means none is
            // installed.
            InstalledProfiler[] profilers = InstalledProfiler.Gather();
            if (profilers == null || profilers.Length == 0) {
                return null;
            }
            return profilers[0];
        }

        public void Abort() {
            // Kill failures are traced, not thrown.
            if (runningProfiler != null) {
                try {
                    runningProfiler.Kill();
                } catch (Exception ex) {
                    Trace.WriteLine(ex);
                }
            }
        }

        class OutOfProc {
            internal static void Run(
                string testListenerUrl,
                string traceListenerUrl,
                string assemblyPath,
                string testPath,
                string testRunnerConfigPath
                ) {
                // Unset environment variable so that any child processes spawned by the server
                // use the default system framework.
                SetEnvironmentVariable("ComPlus_Version", null);

                // A remoting channel must exist before the proxies below can call back to the
                // parent's listeners.
                RemotingServicesUtilities.EnsureChannelRegistered();

                ITestListener testListener =
                    (ITestListener)Activator.GetObject(typeof(ITestListener), testListenerUrl);
                ITraceListener traceLogger =
                    (ITraceListener)Activator.GetObject(typeof(ITraceListener), traceListenerUrl);

                ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath);
                // The result is dropped; the parent sees outcomes only through the listeners.
                runner.Run(testListener, traceLogger, assemblyPath, testPath);
            }
        }

        delegate void RunDelegate(
            string testListener,
            string traceListener,
            string assemblyPath,
            string testPath,
            string testRunnerConfigPath
            );
    }
}
