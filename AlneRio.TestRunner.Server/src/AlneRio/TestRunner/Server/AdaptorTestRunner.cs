/*
 * Runs a runner of any of the three kinds inside its own AppDomain under the contract ITestRunner.
 * The runner object is created on the first Run and kept for the life of the domain. On every
 * call, casts decide how it is reached. A contract runner gets the caller's listeners unchanged.
 * For the other two kinds, Run adds an assembly resolver for the test assembly's folder, sends
 * Trace and console output to the trace listener through TraceListenerInitializer, and wraps the
 * listeners in AdaptorTestListener, which counts failures. ToTestResultSummary then turns the
 * returned TestRunState and that count into a TestRunResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using AlneRio.Framework;
using AlneRio.Framework.Resident;
using AlneRio.TestRunner.Framework;
using TortaTec.Xml.Documentation;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.TestRunner.Server {
    /// <summary>
    /// Lives in a runner's AppDomain and runs there, under the runner contract, a runner of any of
    /// the three kinds: the contract's ITestRunner, an AlneRio.Framework IResidentTestRunner, or an
    /// AlneRio.Framework ITestRunner. Assemblies that the test assembly references are found in its
    /// folder.
    /// </summary>
    public class AdaptorTestRunner : MarshalByRefObject, ITestRunner {
        readonly string testRunnerAssemblyPath;
        readonly string typeName;
        /// <summary>
        /// Null until the first Run; after that the same object serves every later Run and Abort in
        /// this domain.
        /// </summary>
        object testRunner;

        public AdaptorTestRunner(string testRunnerAssemblyPath, string typeName) {
            this.testRunnerAssemblyPath = testRunnerAssemblyPath;
            this.typeName = typeName;
        }

        /// <summary>
        /// A null lease never expires, so the proxy that another AppDomain holds to this object
        /// stays valid between runs however long they are apart.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        /// <summary>
        /// The runner is made at its first run, once the host has set the domain's data.
        /// </summary>
        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
            if (testRunner == null) {
                // Loads the runner assembly into this AppDomain and creates typeName from it; the
                // constructor may read the domain data that the host set beforehand.
                testRunner = Activator.CreateInstanceFrom(testRunnerAssemblyPath, typeName).Unwrap();
            }
            // A contract runner does its own tracing and resolving, so its result, null included,
            // is returned without going through ToTestResultSummary.
            var contractTestRunner = testRunner as ITestRunner;
            if (contractTestRunner != null) {
                return contractTestRunner.Run(testListener, traceListener, assemblyPath, testPath);
            }

            string directory = Path.GetDirectoryName(assemblyPath);
            ResolveEventHandler resolve = (sender, e) => {
                string file = Path.Combine(directory, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try {
                using (new TraceListenerInitializer(traceListener)) {
                    var adaptorTestListener = new AdaptorTestListener(testListener, traceListener);
                    var startTime = DateTime.Now;
                    TestRunState testRunState = run(adaptorTestListener, assemblyPath, testPath);
                    return AdaptorTestRunnerUtilities.ToTestResultSummary(testRunState, adaptorTestListener, startTime);
                }
            } finally {
                // Removed in finally so that a later run of an assembly in another folder cannot
                // bind assemblies from this run's folder.
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }

        /// <summary>
        /// A resident runner gets the path and loads the assembly itself. Any other object is cast
        /// to the AlneRio.Framework runner, so a type of none of the three kinds ends in
        /// InvalidCastException.
        /// </summary>
        TestRunState run(AdaptorTestListener testListener, string assemblyPath, string testPath) {
            var residentTestRunner = testRunner as IResidentTestRunner;
            if (residentTestRunner != null) {
                return residentTestRunner.Run(testListener, assemblyPath, testPath);
            }
            var frameworkTestRunner = (AlneRio.Framework.ITestRunner)testRunner;
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            if (testPath == null) {
                return frameworkTestRunner.RunAssembly(testListener, assembly);
            }
            // testPath is null for the whole assembly, "N:" plus a namespace (for "N:A.B",
            // RunNamespace gets "A.B"), or any other cref that FindMemberInfo resolves to a
            // member.
            if (testPath.StartsWith("N:")) {
                return frameworkTestRunner.RunNamespace(testListener, assembly, testPath.Substring(2));
            }
            return frameworkTestRunner.RunMember(testListener, assembly, MemberInfoUtilities.FindMemberInfo(assembly, testPath));
        }

        /// <summary>
        /// Called from another thread while Run is blocked. Both checks run, so a runner of both
        /// kinds is told twice; nothing happens before the first Run, and an AlneRio.Framework
        /// runner gets no call here.
        /// </summary>
        public void Abort() {
            var residentTestRunner = testRunner as IResidentTestRunner;
            if (residentTestRunner != null) {
                residentTestRunner.Abort();
            }
            var contractTestRunner = testRunner as ITestRunner;
            if (contractTestRunner != null) {
                contractTestRunner.Abort();
            }
        }
    }

    /// <summary>
    /// An AlneRio.Framework listener that passes results on as TestResultSummary and lines on to
    /// the trace listener, counting failures.
    /// </summary>
    public class AdaptorTestListener : MarshalByRefObject, AlneRio.Framework.ITestListener {
        readonly ITestListener testListener;
        readonly ITraceListener traceListener;

        public AdaptorTestListener(ITestListener testListener, ITraceListener traceListener) {
            this.testListener = testListener;
            this.traceListener = traceListener;
        }

        /// <summary>
        /// Counts only TestState.Failed results. ToTestResultSummary reads it after the run to
        /// override a runner's own success.
        /// </summary>
        public int FailureCount { get; private set; }

        /// <summary>
        /// An infinite lease keeps this listener reachable from the runner for a run of any length.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        public void WriteLine(string text, Category category) {
            traceListener.WriteLine(text, category);
        }

        /// <summary>
        /// Ignored gives IsExecuted false with neither flag set, Passed gives IsSuccess, and Failed
        /// gives IsFailure. Any other state counts as executed with both flags false.
        /// </summary>
        public void TestFinished(TestResult result) {
            if (result.State == TestState.Failed) {
                FailureCount++;
            }
            testListener.TestFinished(new TestResultSummary {
                IsExecuted = result.State != TestState.Ignored,
                IsSuccess = result.State == TestState.Passed,
                IsFailure = result.State == TestState.Failed,
                Name = result.Name,
                Message = result.Message,
                StackTrace = result.StackTrace,
                TestRunner = result.TestRunnerName,
                TotalTests = result.TotalTests
            });
        }

        /// <summary>
        /// The URL reaches the user only as an Info line on the trace listener.
        /// </summary>
        public void TestResultsUrl(string resultsUrl) {
            traceListener.WriteLine(resultsUrl, Category.Info);
        }
    }

    public static class AdaptorTestRunnerUtilities {
        /// <summary>
        /// A runner that found no tests gives null, so that the next candidate runner is tried; a
        /// reported failure makes the run a failure whatever the runner returned.
        /// </summary>
        public static TestRunResult ToTestResultSummary(TestRunState testRunState, AdaptorTestListener testListener, DateTime startTime) {
            if (testRunState == TestRunState.NoTests) {
                return null;
            }
            // A runner that returns Success after two Failed results still gives IsFailure true
            // and IsSuccess false. Any state other than Success or NoTests fails the run even when
            // the count is 0.
            bool isFailure = testRunState != TestRunState.Success || testListener.FailureCount > 0;
            return new TestRunResult { IsExecuted = true, IsFailure = isFailure, IsSuccess = !isFailure };
        }
    }

    /// <summary>
    /// While it lives, Trace output and console output reach the trace listener: Trace lines as
    /// Category.Trace, lines of Trace category "_verbose" (an ad-hoc method's return value) and
    /// console lines as Category.Output.
    /// </summary>
    public class TraceListenerInitializer : IDisposable {
        readonly ForwardingTraceListener traceListener;
        /// <summary>
        /// Saved so that Dispose can put back whatever writer was current before this one.
        /// </summary>
        readonly TextWriter consoleOut;

        public TraceListenerInitializer(ITraceListener traceListener) {
            this.traceListener = new ForwardingTraceListener(traceListener);
            Trace.Listeners.Add(this.traceListener);
            consoleOut = Console.Out;
            // Console.Out is replaced for the whole AppDomain, so console writes from any thread
            // in it reach the listener until Dispose.
            Console.SetOut(new ForwardingWriter(traceListener));
        }

        public void Dispose() {
            // Flushing first sends a last line that has no newline before the writer is dropped.
            Console.Out.Flush();
            Console.SetOut(consoleOut);
            Trace.Listeners.Remove(traceListener);
        }

        class ForwardingTraceListener : TraceListener {
            readonly ITraceListener traceListener;
            /// <summary>
            /// Holds Write fragments until WriteLine, so Write("a"), Write("b") and WriteLine("c")
            /// become one line, "abc".
            /// </summary>
            readonly StringBuilder line = new StringBuilder();

            public ForwardingTraceListener(ITraceListener traceListener) {
                this.traceListener = traceListener;
            }

            public override void Write(string message) {
                line.Append(message);
            }

            public override void WriteLine(string message) {
                traceListener.WriteLine(line + message, Category.Trace);
                line.Clear();
            }

            /// <summary>
            /// The base TraceListener writes other categories as "category: message" through
            /// WriteLine(string), so they arrive as Category.Trace. A "_verbose" line skips the
            /// buffer and leaves pending fragments in it.
            /// </summary>
            public override void WriteLine(string message, string category) {
                if (category == "_verbose") {
                    traceListener.WriteLine(message, Category.Output);
                } else {
                    base.WriteLine(message, category);
                }
            }
        }

        class ForwardingWriter : TextWriter {
            readonly ITraceListener traceListener;
            readonly StringBuilder line = new StringBuilder();

            public ForwardingWriter(ITraceListener traceListener) {
                this.traceListener = traceListener;
            }

            public override Encoding Encoding {
                get { return Encoding.UTF8; }
            }

            /// <summary>
            /// TextWriter routes its other Write overloads down to this one character by character.
            /// For "ab\r\n", the '\r' is buffered and then trimmed, so one line "ab" is sent; "\n"
            /// alone sends an empty line.
            /// </summary>
            public override void Write(char value) {
                if (value == '\n') {
                    traceListener.WriteLine(line.ToString().TrimEnd('\r'), Category.Output);
                    line.Clear();
                } else {
                    line.Append(value);
                }
            }

            /// <summary>
            /// Sends a partial line only when there is one, so an empty buffer sends nothing.
            /// </summary>
            public override void Flush() {
                if (line.Length > 0) {
                    traceListener.WriteLine(line.ToString(), Category.Output);
                    line.Clear();
                }
            }
        }
    }
}
