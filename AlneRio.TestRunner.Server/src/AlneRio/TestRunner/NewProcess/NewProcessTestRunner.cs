/*
 * Runs a test assembly in a new child process and waits for it to exit. Run turns both listeners
 * into remoting URLs, packs them with the paths as arguments for the nested OutOfProc.Run, and
 * gives that method to a ProcessInvoker. It then adjusts the invoker's start info: no window, a
 * ComPlus_Version picked from the current project, and edits by the TypeMock service. In the
 * child, OutOfProc.Run reconnects to the listeners and runs ServerTestRunner, so results travel
 * back only through them. CurrentProject must be set before Run, and the component must be sited
 * so GetService can supply the services Run uses.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;

using EnvDTE;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;
using AlneRio.Services;
using Internal.Rothko;
using AlneRio.Services.TestRunner;

namespace AlneRio.TestRunner.NewProcess {
    public class NewProcessTestRunner
        : Component, IProjectTestRunner, ITestRunner, IConfigurationSectionHandler {

        // The managed call sets the same process variable as kernel32's, and also where there is no kernel32.
        static bool SetEnvironmentVariable(string lpName, string lpValue) {
            Environment.SetEnvironmentVariable(lpName, lpValue);
            return true;
        }

        /// <summary>
        /// Non-null only while Run waits for the child; Abort kills the child through this field.
        /// </summary>
        System.Diagnostics.Process testRunnerProcess;
        /// <summary>
        /// When true, every child is 32-bit, whatever the service reports for the assembly.
        /// </summary>
        bool _require32bit = false;
        Project _currentProject;

        public TestRunResult Run(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath) {
            return runOutOfProc(
                testListener, traceListener, assemblyPath, testPath);
        }

        public object CurrentProject {
            set {
                // Anything other than an EnvDTE Project throws InvalidCastException here.
                _currentProject = (Project)value;
            }
        }

        TestRunResult runOutOfProc(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath) {

            // Both listeners must be MarshalByRefObject instances; the child can reach them only
            // through these URLs.
            string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
            string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

            // The order must match RunDelegate, because the child calls OutOfProc.Run with these
            // values; the config path is always null.
            object[] args = new object[] {
                testListenerUrl,
                traceListenerUrl,
                assemblyPath,
                testPath,
                /* testRunnerConfigPath */ null
            };

            var anyCpuService = (AnyCpuService)GetService(typeof(AnyCpuService));
            // For example, require32bit false with an assembly the service reports as 32-bit still
            // gives a 32-bit child.
            bool spawn32bitProcess = _require32bit || anyCpuService.Is32Bit(assemblyPath);

            MethodInfo method = new RunDelegate(OutOfProc.Run).Method;

            using (var invoker = new ProcessInvoker(
                spawn32bitProcess, /* configFile */ null, method, args)) {

                ProcessStartInfo psi = invoker.StartInfo;
                
                // The environment variables set below are applied to the child only with shell
                // execute off.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                var fileFacade = new FileFacade();
                string targetFrameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion(fileFacade, _currentProject, System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion(),
                    new TraceWarningListener(traceListener));
                // Chooses the runtime the child starts under.
                psi.EnvironmentVariables["ComPlus_Version"] = targetFrameworkVersion;

                var warningListener = new TraceWarningListener(traceListener);
                var typeMockService = (TypeMockService)GetService(typeof(TypeMockService));
                // Runs after ComPlus_Version is set and before Process.Start, because it edits the
                // same variable collection that the child receives.
                typeMockService.DynamicallyDisable(psi.EnvironmentVariables, _currentProject, warningListener);

                try {
                    // Stored before waiting so Abort can kill the child; once the child is killed,
                    // WaitForExit returns and Run continues as after a normal exit.
                    testRunnerProcess = System.Diagnostics.Process.Start(psi);

                    testRunnerProcess.WaitForExit();                    
                } catch (Exception ex) {
                    Trace.WriteLine(ex);
                    throw;
                } finally {
                    // Cleared after disposal, so a later Abort finds nothing to kill.
                    if (testRunnerProcess != null) {
                        testRunnerProcess.Dispose();
                    }
                    testRunnerProcess = null;
                }

                // Reported as executed and successful once the process has run; real outcomes
                // arrive through the listeners.
                TestRunResult result = new TestRunResult();
                result.IsExecuted = true;
                result.IsSuccess = true;
                return result;
            }
        }

        public void Abort() {
            try {
                if (testRunnerProcess != null) {
                    // Kill fails if the child has already exited; such errors are only traced.
                    testRunnerProcess.Kill();
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        public object Create(object parent, object configContext, XmlNode section) {
            // A missing attribute keeps the current value; text other than true or false makes
            // Boolean.Parse throw FormatException.
            XmlAttribute attribute = section.Attributes["require32bit"];
            if (attribute != null) {
                _require32bit = Boolean.Parse(attribute.Value);
            }
            return this;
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

                RemotingServicesUtilities.EnsureChannelRegistered();

                ITestListener testListener =
                    (ITestListener)Activator.GetObject(typeof(ITestListener), testListenerUrl);
                ITraceListener traceLogger =
                    (ITraceListener)Activator.GetObject(typeof(ITraceListener), traceListenerUrl);

                // The returned result is dropped; the parent learns outcomes only from the
                // listeners.
                ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath);
                runner.Run(testListener, traceLogger, assemblyPath, testPath);
            }
        }

        delegate void RunDelegate(
            string testListener,
            string traceListener,
            string assemblyPath,
            string testPath,
            string testRunnerConfigPath);
    }
}
