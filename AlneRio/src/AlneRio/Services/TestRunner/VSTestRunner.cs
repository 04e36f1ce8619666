/*
 * Runs test targets on a background thread and publishes run, suite, test and output events to
 * registered listeners. Start selects the runner and target context and launches execute. execute
 * clears and shows the output, saves documents, finds targets, builds them when the runner
 * requires it, and brackets Run with RunStarted and RunFinished. Run resolves each target's
 * assembly and calls ExecuteSuite, which hands the runner a per-suite TestListener,
 * AddinTraceListener and OutputAutoSpacer; those nested helpers turn runner callbacks into this
 * class's events and output window writes. Abort stops the worker thread and the runner.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.ManagedAddIns.Services;
using TortaTec.Remoting;
using AlneRio.Framework;
using Internal.Rothko;
using AlneRio.Options;
using AlneRio.Configuration;
using AlneRio.Services.Build;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.Services.TestRunner {
    /// <summary>
    /// Site must be set before Start, since the thread runner, window activator and all services
    /// are obtained there.
    /// </summary>
    public class VSTestRunner : Component {
        private readonly IRegistry registry;
        private readonly IFileFacade fileFacade;

        /// <summary>
        /// Raised during execute and the runner's callbacks rather than on the caller of Start;
        /// AddListener wires all of them to one IVSTestListener.
        /// </summary>
        internal event EventHandler<SuiteEventArgs> SuiteStarted;
        internal event EventHandler SuiteFinished;

        internal event EventHandler RunStarted;
        internal event EventHandler RunFinished;

        internal event EventHandler Aborted;
        internal event UnhandledExceptionEventHandler Exception;
        internal event TestEventHandler TestFinished;
        internal event OutputStringEventHandler OutputString;

        private DTE dte;
        private TestRunnersService testRunnersService;
        private TestTargetService testTargetService;
        private SolutionBuilderService solutionBuilderService;
        private OutputWindowService outputWindowService;
        private TaskListService taskListService;

        /// <summary>
        /// Owns the worker thread; created when the component is sited.
        /// </summary>
        private ThreadRunner threadRunner;

        /// <summary>
        /// Kept between runs: Start replaces it only when given a non-empty runner name.
        /// </summary>
        private ITestRunner runner;
        private WindowActivator windowActivator;
        private OptionPageProperties optionPageProperties;
        /// <summary>
        /// Decides in execute which targets are tested.
        /// </summary>
        private TestRunnerTargetContext targetContext;

        public VSTestRunner() {
            registry = new global::Internal.Rothko.Registry();
            fileFacade = new FileFacade();
        }

        public override System.ComponentModel.ISite Site {
            get { return base.Site; }
            set {
                base.Site = value;

                if (value != null) {
                    dte = (DTE)GetService(typeof(DTE));
                    outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
                    taskListService = (TaskListService)GetService(typeof(TaskListService));
                    testRunnersService = (TestRunnersService)GetService(typeof(TestRunnersService));
                    testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
                    solutionBuilderService = (SolutionBuilderService)GetService(typeof(SolutionBuilderService));

                    threadRunner = new ThreadRunner(this);
                    // The activator receives three window identifiers; if EnsureActive fails,
                    // execute brings the output window to the front instead.
                    windowActivator = new WindowActivator(dte, new string[] { "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}", "{D78612C7-9962-4B83-95D9-268046DAD23A}", "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}" });
                    optionPageProperties = (OptionPageProperties)GetService(typeof(OptionPageProperties));
                    // Without an options service, options come from a fixed registry key.
                    if (optionPageProperties == null) {
                        optionPageProperties = new OptionPageProperties("Software\\TortaTec\\AlneRio.NET\\Options");
                    }
                }
            }
        }

        /// <summary>
        /// Returns immediately while the work runs on a new thread. A null or empty name keeps the
        /// previous runner, and BuildRequired throws later if none was ever selected.
        /// </summary>
        public void Start(string testRunner, TestRunnerTargetContext targetContext) {
            if (testRunner != null && testRunner.Length > 0) {
                runner = testRunnersService.GetTestRunner(testRunner);
            }
            this.targetContext = targetContext;

            ExecuteRunner executeRunner = new ExecuteRunner(this);
            threadRunner.Start(new ThreadStart(executeRunner.Run));
        }

        /// <summary>
        /// Adapts the private execute method to a ThreadStart.
        /// </summary>
        private class ExecuteRunner {
            private VSTestRunner testRunner;

            public ExecuteRunner(VSTestRunner testRunner) {
                this.testRunner = testRunner;
            }

            public void Run() {
                testRunner.execute();
            }
        }

        /// <summary>
        /// Holds the current worker thread and turns the way its delegate ended into an Aborted or
        /// Exception event on the owning VSTestRunner.
        /// </summary>
        private class ThreadRunner {
            private VSTestRunner vsTestRunner;
            private ThreadStart threadStart;
            private System.Threading.Thread thread;

            public ThreadRunner(VSTestRunner vsTestRunner) {
                this.vsTestRunner = vsTestRunner;
            }

            public void Start(ThreadStart threadStart) {
                this.threadStart = threadStart;
                start();
            }

            /// <summary>
            /// Each Start creates and starts a new thread, and the field refers to the latest one.
            /// </summary>
            private void start() {
                thread = new System.Threading.Thread(new ThreadStart(run));
                thread.Start();
            }

            public bool IsRunning() {
                return thread != null && thread.IsAlive;
            }

            /// <summary>
            /// Thread.Abort raises ThreadAbortException on the worker, which run reports as
            /// Aborted.
            /// </summary>
            public void Abort() {
                if (thread != null) {
                    thread.Abort();
                }
            }

            /// <summary>
            /// DynamicInvoke wraps exceptions from the delegate in TargetInvocationException, so
            /// the inner exception decides the event: ThreadAbortException raises Aborted, anything
            /// else is traced and raised as Exception. The finally clears the thread so IsRunning
            /// turns false.
            /// </summary>
            private void run() {
                try {
                    threadStart.DynamicInvoke(new object[0]);
                } catch (System.Reflection.TargetInvocationException e) {
                    Exception innerException = e.InnerException;
                    if (innerException is ThreadAbortException) {
                        vsTestRunner.OnAborted();
                    } else {
                        Trace.WriteLine(e);
                        vsTestRunner.OnException(innerException);
                    }
                } finally {
                    thread = null;
                }
            }
        }

        /// <summary>
        /// Both early returns come before OnRunStarted, so listeners see no run at all when the
        /// build is refused or fails.
        /// </summary>
        private void execute() {
            outputWindowService.OutputWindowPane.Clear();

            if (!windowActivator.EnsureActive()) {
                outputWindowService.BringOutputWindowToFront();
            }

            // Documents are saved before targets are found and built; File.SaveAll runs as well
            // only when the runner asks for it.
            DocumentUtilities.SaveDocuments(dte);

            if (SaveAllRequired()) {
                dte.ExecuteCommand("File.SaveAll", "");
            }

            TestTarget[] testTargets;
            // Any context other than last or solution targets is resolved from the type of the
            // active window.
            switch (targetContext) {
                case TestRunnerTargetContext.RunLastTargets:
                    testTargets = testTargetService.FindLastTestTargets();
                    break;
                case TestRunnerTargetContext.RunSolutionTargets:
                    testTargets = testTargetService.FindSolutionTestTargets();
                    break;
                default:
                    vsWindowType windowType = dte.ActiveWindow.Type;
                    testTargets = testTargetService.FindTestTargets(windowType);
                    break;
            }

            IDictionary assemblyPaths = null;
            // BuildRequired throws when no runner has been selected.
            if (BuildRequired()) {
                if (BuildGlobalProperties != null && dte.Version != "8.0") {
                    outputWindowService.OutputWindowPane.OutputString("The MSBee test runner allows unit tests to be built and executed\r\nusing .NET 1.1 from Visual Studio 2005.");
                    outputWindowService.OutputWindowPane.Activate();
                    return;
                }

                // Filled by the build and passed to Run, which looks paths up by project name; it
                // stays null when no build happened, so Run falls back to each target's own
                // assembly path.
                assemblyPaths = new Hashtable();
                bool success = solutionBuilderService.BuildTestTargets(testTargets, BuildGlobalProperties, assemblyPaths);
                if (!success) {
                    return;
                }
            }

            OnRunStarted();

            Run(runner, testTargets, assemblyPaths);

            OnRunFinished();
        }

        #region Run

        /// <summary>
        /// For each target, resolves the assembly path, skips targets without one or, when there is
        /// no Cref, without a known target framework, then executes the suite. A null target array
        /// produces a message and no suites. The local counts classify each suite result, with a
        /// null result counted as skipped.
        /// </summary>
        public void Run(ITestRunner testRunner, TestTarget[] testTargets, IDictionary targetPaths) {
            int successCount = 0;
            int failureCount = 0;
            int skippedCount = 0;

            DateTime before = DateTime.Now;

            outputWindowService.OutputWindowPane.Activate();
            if (testTargets == null) {
                outputWindowService.WriteLine("Couldn't find test targets.");
                return;
            }

            // With a single target ExecuteSuite runs verbose, which adds a blank line when the
            // spacer emitted none.
            bool isSingleTarget = testTargets.Length == 1;

            foreach (TestTarget testTarget in testTargets) {
                Project project = testTarget.GetParentProject();

                string assemblyPath = null;
                // A path produced by the build takes priority over the target's own assembly path.
                if (targetPaths != null && targetPaths.Count > 0 && project != null) {
                    if (project != null) {
                        assemblyPath = (string)targetPaths[project.Name];
                    }
                }

                if (assemblyPath == null) {
                    assemblyPath = testTarget.GetAssemblyPath();
                }

                // Without a path, a target with a URL is reported as a web site, otherwise the
                // project name (or "Unknown") is reported, and the loop moves on.
                if (assemblyPath == null) {
                    string url = testTarget.FindUrl();
                    if (url != null) {
                        outputWindowService.WriteLine("Can't execute tests in 'Web Site' application.");
                    }
                    else {
                        string projectName = project != null ? project.Name : "Unknown";
                        outputWindowService.WriteLine("Can't find assembly for project '" + projectName + "'.");
                    }
                    continue;
                }

                // The registration object is disposed when this block ends, including when the
                // loop continues.
                using (new AutoRegisterFrameworks(registry, fileFacade, project, assemblyPath)) {
                    string testPath = testTarget.Cref;

                    // Skip targets that aren't built using known target frameworks.
                    if (testPath == null && !usesKnownTargetFramework(project, assemblyPath)) {
                        Trace.WriteLine(assemblyPath + " doesn't use known target framework");
                        continue;
                    }

                    TestRunResult testRunResult = ExecuteSuite(testRunner, project, assemblyPath, testPath, isSingleTarget);
                    if (testRunResult != null) {
                        if (testRunResult.IsSuccess) {
                            successCount++;
                        } else if (testRunResult.IsFailure) {
                            failureCount++;
                        }
                    }
                    else {
                        skippedCount++;
                    }
                }
            }

            outputWindowService.OutputWindowPane.Activate();
        }

        /// <summary>
        /// Returns true as soon as any configured runner with a non-negative priority and a target
        /// framework is a candidate for the assembly. The configuration is reloaded on every call,
        /// and any exception yields false.
        /// </summary>
        private bool usesKnownTargetFramework(Project project, string assemblyPath) {
            try {
                AlneRio.TestRunner.CandidateContext candidateContext = new AlneRio.TestRunner.CandidateContext(assemblyPath);
                AlneRioConfiguration configuration = AlneRioConfiguration.Create();

                foreach (TestRunnerInfo testRunnerInfo in configuration.TestRunners) {

                    // Ignore Test Runners with negative priority.
                    if (testRunnerInfo.Priority < 0) {
                        continue;
                    }

                    // Ignore Test Runners with a Null Target Framework.
                    if (testRunnerInfo.TargetFramework == null) {
                        continue;
                    }

                    bool isCandidate = candidateContext.IsCandidateTestRunner(testRunnerInfo);
                    if (isCandidate) {
                        return true;
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
            return false;
        }

        #endregion

        #region BuildRequired

        /// <summary>
        /// Same rule as BuildRequired() but for a runner looked up by name.
        /// </summary>
        internal bool BuildRequired(String testRunnerName) {
            ITestRunner testRunner = testRunnersService.GetTestRunner(testRunnerName);
            return buildRequired(testRunner);
        }

        /// <summary>
        /// Runners not exposing ITestRunnerInfo are treated as needing a build.
        /// </summary>
        private static bool buildRequired(ITestRunner testRunner) {
            ITestRunnerInfo testRunnerInfo = testRunner as ITestRunnerInfo;
            if (testRunnerInfo != null) {
                return testRunnerInfo.BuildRequired;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// Unlike SaveAllRequired and BuildGlobalProperties, this throws when no runner is
        /// selected.
        /// </summary>
        internal bool BuildRequired() {
            if (runner == null) {
                throw new Exception("There is no active test runner");
            }

            ITestRunnerInfo testRunnerInfo = runner as ITestRunnerInfo;
            if (testRunnerInfo != null) {
                return testRunnerInfo.BuildRequired;
            }
            else {
                return true;
            }
        }

        #endregion

        #region SaveAll

        /// <summary>
        /// Defaults to false for runners without ITestRunnerInfo.
        /// </summary>
        internal bool SaveAllRequired() {
            ITestRunnerInfo testRunnerInfo = runner as ITestRunnerInfo;
            if (testRunnerInfo != null) {
                return testRunnerInfo.SaveAllRequired;
            }
            else {
                return false;
            }
        }

        #endregion

        #region BuildGlobalProperties

        /// <summary>
        /// Null for runners without ITestRunnerInfo; a non-null value makes execute check the IDE
        /// version before building.
        /// </summary>
        internal IDictionary BuildGlobalProperties {
            get {
                ITestRunnerInfo testRunnerInfo = runner as ITestRunnerInfo;
                if (testRunnerInfo != null) {
                    return testRunnerInfo.BuildGlobalProperties;
                }
                else {
                    return null;
                }
            }
        }

        #endregion

        #region Abort

        /// <summary>
        /// Aborts the worker thread first, then asks the runner to abort; failures are only traced.
        /// The lock serializes concurrent Abort calls on this instance.
        /// </summary>
        public void Abort() {
            try {
                Trace.WriteLine("Start VSTestRunner.Abort");
                lock (this) {
                    threadRunner.Abort();
                    if (runner != null) {
                        runner.Abort();
                    }
                }
            } catch (Exception e) {
                Trace.WriteLine(e, "VSTestRunner.Abort");
            } finally {
                Trace.WriteLine("End VSTestRunner.Abort");
            }
        }

        #endregion

        #region IsTesting

        public bool IsTesting {
            get { return threadRunner.IsRunning(); }
        }

        #endregion

        #region Events

        /// <summary>
        /// A runner implementing ITestRunnerListener is told before the registered listeners;
        /// OnRunFinished keeps the same order.
        /// </summary>
        protected void OnRunStarted() {
            ITestRunnerListener testRunnerListener = runner as ITestRunnerListener;
            if (testRunnerListener != null) {
                testRunnerListener.RunStarted(this, EventArgs.Empty);
            }

            if (RunStarted != null) {
                RunStarted(this, EventArgs.Empty);
            }
        }

        protected void OnRunFinished() {
            ITestRunnerListener testRunnerListener = runner as ITestRunnerListener;
            if (testRunnerListener != null) {
                testRunnerListener.RunFinished(this, EventArgs.Empty);
            }

            if (RunFinished != null) {
                RunFinished(this, EventArgs.Empty);
            }
        }

        protected void OnSuiteStarted(string assemblyPath, string testPath) {
            if (SuiteStarted != null) {
                SuiteStarted(this, new SuiteEventArgs(assemblyPath, testPath));
            }
        }

        protected void OnSuiteFinished() {
            if (SuiteFinished != null) {
                SuiteFinished(this, EventArgs.Empty);
            }
        }

        protected void OnAborted() {
            if (Aborted != null) {
                Aborted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The exception is reported as non-terminating.
        /// </summary>
        protected void OnException(Exception e) {
            UnhandledExceptionEventArgs exceptionEventArgs = new UnhandledExceptionEventArgs(e, false);
            if (Exception != null) {
                Exception(this, exceptionEventArgs);
            }
        }

        protected void OnTestFinished(TestEventArgs e) {
            if (TestFinished != null) {
                TestFinished(this, e);
            }
        }

        protected void OnOutputString(OutputStringEventArgs e) {
            if (OutputString != null) {
                OutputString(this, e);
            }
        }

        /// <summary>
        /// Subscribes all eight handlers of the listener; RemoveListener needs the same instance,
        /// since delegate removal matches both target and method.
        /// </summary>
        public void AddListener(IVSTestListener listener) {
            SuiteStarted += listener.SuiteStarted;
            SuiteFinished += listener.SuiteFinished;

            RunStarted += listener.RunStarted;
            RunFinished += listener.RunFinished;

            Aborted += listener.Aborted;
            Exception += listener.Exception;

            TestFinished += listener.TestFinished;
            OutputString += listener.OutputString;
        }

        public void RemoveListener(IVSTestListener listener) {
            SuiteStarted -= listener.SuiteStarted;
            SuiteFinished -= listener.SuiteFinished;

            RunStarted -= listener.RunStarted;
            RunFinished -= listener.RunFinished;

            Aborted -= listener.Aborted;
            Exception -= listener.Exception;

            TestFinished -= listener.TestFinished;
            OutputString -= listener.OutputString;
        }

        #endregion

        #region ExecuteSuite

        /// <summary>
        /// Runs one assembly, or one test path within it, and returns its result. The result is
        /// null when the assembly is missing or isn't a .NET assembly (checked only if the runner
        /// needs a build), when no test finished, or when an exception occurs; Run counts null as
        /// skipped. A blank line follows every suite that returns normally.
        /// </summary>
        public TestRunResult ExecuteSuite(ITestRunner testRunner, Project project, string assemblyPath, string testPath, bool verbose) {
            TestRunResult testRunResult;
            string assemblyName = System.IO.Path.GetFileName(assemblyPath);
            try {
                if (buildRequired(testRunner) && !System.IO.File.Exists(assemblyPath)) {
                    outputWindowService.WriteLine("'" + assemblyPath + "' doesn't exist.");
                    outputWindowService.WriteLine("Please ensure that the project has been compiled.");
                    testRunResult = null;
                } else if (buildRequired(testRunner) && !ProjectUtils.IsAssembly(assemblyPath)) {
                    outputWindowService.WriteLine(assemblyName + " isn't a .NET assembly.");
                    testRunResult = null;
                } else {
                    outputWindowService.WriteLine("------ Test started: Assembly: " + assemblyName + " ------");

                    // Output-category text is shown unless HideOutput is set; a specific test path
                    // always shows it.
                    bool showOutput = !optionPageProperties.HideOutput || testPath != null;
                    OutputAutoSpacer outputAutoSpacer = new OutputAutoSpacer(outputWindowService);
                    AddinTraceListener addinTraceListener = new AddinTraceListener(this, outputWindowService, showOutput);
                    TestListener testListener = new TestListener(this, addinTraceListener, outputAutoSpacer);

                    try {
                        // SuiteStarted is raised inside the try, so the finally pairs it with
                        // SuiteFinished even on abort and listener totals stay consistent.
                        OnSuiteStarted(assemblyPath, testPath);
                        DateTime before = DateTime.Now;

                        // A project-aware runner receives the project before it runs.
                        if (testRunner is IProjectTestRunner) {
                            ((IProjectTestRunner)testRunner).CurrentProject = project;
                        }

                        // The spacer listens to output window writes only between Init and the end
                        // of this using block.
                        using (outputAutoSpacer) {
                            outputAutoSpacer.Init();
                            testRunResult = testRunner.Run(testListener, addinTraceListener, assemblyPath, testPath);
                        }

                        if (verbose && outputAutoSpacer.SpacerCount == 0) {
                            outputWindowService.OutputNewLine();
                        }

                        // The listener's counts override the runner's verdict: any reported
                        // failure marks the result failed, and zero tests in total (0 passed, 0
                        // failed, 0 skipped) turn it into null, so no summary line is written.
                        if (testRunResult != null) {
                            if (testListener.FailureCount > 0) {
                                testRunResult.IsFailure = true;
                                testRunResult.IsSuccess = false;
                                testRunResult.IsExecuted = true;
                            }

                            int totalTestCount = testListener.SuccessCount + testListener.FailureCount + testListener.SkippedCount;
                            if (totalTestCount == 0) {
                                testRunResult = null;
                            }
                        }

                        DateTime after = DateTime.Now;
                        TimeSpan duration = after - before;

                        // Example: "4 passed, 1 failed, 2 skipped (see 'Task List'), took 1.25
                        // seconds (<runner>)." where the last part is the runner name from the
                        // most recent test summary.
                        if (testRunResult != null) {
                            string skippedText = "";
                            if (testListener.SkippedCount != 0) {
                                string taskDescription = taskListService.IsAddAvailable ? "Task List" : "Error List / Messages";
                                skippedText = string.Format(" (see '{0}')", taskDescription);
                            }
                            string line = string.Format("{0} passed, {1} failed, {2} skipped{3}, took {4:F2} seconds ({5}).", testListener.SuccessCount, testListener.FailureCount, testListener.SkippedCount, skippedText, duration.TotalSeconds, testListener.TestRunner);
                            outputWindowService.WriteLine(line);
                        }
                    } catch (ThreadAbortException) {
                        outputWindowService.WriteLine("");
                        outputWindowService.WriteLine("Test(s) Aborted");
                        dte.StatusBar.Text = "Test(s) Aborted";
                        throw;
                    } finally {
                        OnSuiteFinished();

                        testListener.Dispose();
                        addinTraceListener.Dispose();
                    }
                }
            } catch (System.Net.Sockets.SocketException e) {
                outputWindowService.WriteLine(e.Message);
                testRunResult = null;
            } catch (System.Runtime.Remoting.RemotingException e) {
                outputWindowService.WriteLine(e.Message);
                testRunResult = null;
            } catch (Exception e) {
                Trace.WriteLine(e);
                testRunResult = null;
            }

            outputWindowService.WriteLine("");
            return testRunResult;
        }

        #endregion

        #region OutputAutoSpacer

        /// <summary>
        /// Bridges the output window and an AutoSpacer: each output write is reported to the
        /// spacer, and each spacer request becomes a new line in the output window. TestListener
        /// calls InvisibleBreak after every finished test.
        /// </summary>
        private class OutputAutoSpacer : IDisposable {
            private OutputWindowService outputWindowService;
            private AutoSpacer autoSpacer;

            public OutputAutoSpacer(OutputWindowService outputWindowService) {
                this.autoSpacer = new AutoSpacer();
                this.outputWindowService = outputWindowService;
            }

            public void Init() {
                autoSpacer.OutputSpacer += new EventHandler(autoSpacer_OutputSpacer);
                outputWindowService.OutputString += new EventHandler(outputWindowService_OutputString);
            }

            /// <summary>
            /// Unsubscribing with a new delegate works because delegates compare by target and
            /// method.
            /// </summary>
            public void Dispose() {
                outputWindowService.OutputString -= new EventHandler(outputWindowService_OutputString);
                autoSpacer.Dispose();
            }

            public void InvisibleBreak() {
                autoSpacer.InvisibleBreak();
            }

            public int SpacerCount {
                get { return autoSpacer.SpacerCount; }
            }

            private void autoSpacer_OutputSpacer(object sender, EventArgs e) {
                this.outputWindowService.OutputNewLine();
            }

            private void outputWindowService_OutputString(object sender, EventArgs e) {
                autoSpacer.OutputString();
            }
        }

        #endregion

        #region TestListener

        /// <summary>
        /// Counts outcomes for one suite and turns each runner TestResultSummary into a
        /// TestEventArgs raised through OnTestFinished.
        /// </summary>
        private class TestListener : DisposableByRefObject, ITestListener {
            private VSTestRunner vsTestRunner;
            private AddinTraceListener addinTraceListener;
            private OutputAutoSpacer outputAutoSpacer;

            private int successCount = 0;
            private int failureCount = 0;
            private int skippedCount = 0;
            private string testRunner;

            public TestListener(VSTestRunner vsTestRunner, AddinTraceListener addinTraceListener, OutputAutoSpacer outputAutoSpacer) {
                this.vsTestRunner = vsTestRunner;
                this.addinTraceListener = addinTraceListener;
                this.outputAutoSpacer = outputAutoSpacer;
            }

            /// <summary>
            /// Unexecuted counts as skipped before failure or success are checked, matching
            /// VSTestListener. Exceptions are traced, not passed back to the runner.
            /// </summary>
            public void TestFinished(TestResultSummary summary) {
                try {
                    if (!summary.IsExecuted) {
                        skippedCount++;
                    } else if (summary.IsFailure) {
                        failureCount++;
                    } else if (summary.IsSuccess) {
                        successCount++;
                    }

                    // Keeps the last reported runner name for ExecuteSuite's summary line.
                    testRunner = summary.TestRunner;

                    TestEventArgs e = new TestEventArgs();

                    e.IsExecuted = summary.IsExecuted;
                    e.IsFailure = summary.IsFailure;
                    e.IsSuccess = summary.IsSuccess;
                    e.Message = summary.Message;
                    e.Name = summary.Name;
                    e.StackTrace = summary.StackTrace;
                    e.TestRunner = summary.TestRunner;
                    e.TotalTests = summary.TotalTests;

                    vsTestRunner.OnTestFinished(e);

                    outputAutoSpacer.InvisibleBreak();
                } catch (Exception e) {
                    Trace.WriteLine(e);
                }
            }

            public int SuccessCount {
                get { return successCount; }
            }

            public int FailureCount {
                get { return failureCount; }
            }

            public int SkippedCount {
                get { return skippedCount; }
            }

            public string TestRunner {
                get { return testRunner; }
            }
        }

        #endregion

        #region AddinTraceListener

        /// <summary>
        /// Filters runner output by category, prefixes errors and unknown categories, and sends
        /// each written line both to the OutputString event and to the output window.
        /// </summary>
        private class AddinTraceListener : DisposableByRefObject, ITraceListener {
            private readonly VSTestRunner vsTestRunner;
            private readonly OutputWindowService outputWindowService;
            private readonly bool showOutput;

            public AddinTraceListener(VSTestRunner vsTestRunner, OutputWindowService outputWindowService, bool showOutput) {
                this.vsTestRunner = vsTestRunner;
                this.outputWindowService = outputWindowService;
                this.showOutput = showOutput;
            }

            /// <summary>
            /// Output category passes only when showOutput is set; Debug, Trace and TestRunner
            /// always pass; Error becomes "Error: text"; any other category is prefixed with its
            /// name.
            /// </summary>
            public void WriteLine(string text, AlneRio.Framework.Category category) {
                switch (category) {
                    case Category.Output:
                        if (showOutput) {
                            writeLine(text, category);
                        }
                        break;
                    case Category.Debug:
                    case Category.Trace:
                    case Category.TestRunner:
                        writeLine(text, category);
                        break;
                    case Category.Error:
                        writeLine("Error: " + text, category);
                        break;
                    default:
                        writeLine(category + ": " + text, category);
                        break;
                }
            }

            private void writeLine(string text, AlneRio.Framework.Category category) {
                // The event text carries a trailing newline, while the output window gets the bare
                // text through WriteLine.
                vsTestRunner.OnOutputString(new OutputStringEventArgs(text + Environment.NewLine, category));
                outputWindowService.WriteLine(text);
            }
        }

        #endregion
    }
}
