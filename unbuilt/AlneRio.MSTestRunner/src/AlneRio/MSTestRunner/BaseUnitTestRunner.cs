/*
 * Runs MSTest tests inside the current process and reports them to an ITestListener. Each public
 * Run method picks a filter and calls run, which installs a SmartItemDeployer and asks the
 * subclass's FindTestElements for matching elements; implementations can mark elements unrunnable
 * through AssignIsRunnable, which reads that deployer. run then creates the adapter named by the
 * first element and drives it with a run context faked by a remoting proxy. Results flow from the
 * adapter into ResultSink, which turns them into framework results and sets the overall state.
 * Deployed files are deleted when run ends, whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.VisualStudio.TestTools.Execution;
using AlneRio.Framework;
using TestResult = Microsoft.VisualStudio.TestTools.Common.TestResult;

namespace AlneRio.MSTestRunner {
    public abstract class BaseUnitTestRunner : ITestRunner {
        #region SmartItemDeployer

        /// <summary>
        /// An item deployer whose source directories are worked out on first use from the test run
        /// configuration found for the deployment directory; any warning from that lookup goes to
        /// the test listener.
        /// </summary>
        class SmartItemDeployer : ItemDeployer {
            ITestListener testListener;
            string deploymentDir;
            IList<string> sourceDirectories;

            public SmartItemDeployer(ITestListener testListener, string deploymentDir) : base(deploymentDir) {
                this.testListener = testListener;
                this.deploymentDir = deploymentDir;
            }

            protected override IList<string> SourceDirectories {
                get {
                    // Cached after the first lookup, so the configuration search and its warning
                    // happen once per deployer.
                    if (sourceDirectories == null) {
                        sourceDirectories = getSourceDirectories(testListener, deploymentDir);
                    }
                    return sourceDirectories;
                }
            }

            static IList<string> getSourceDirectories(ITestListener testListener, string deploymentDir) {
                string warningMessage;
                string testRunConfigFileName = TestRunConfigurationUtilities.FindConfigurationFile(deploymentDir, out warningMessage);
                if (warningMessage != null) {
                    // Display warning.
                    testListener.WriteLine(warningMessage, Category.Warning);
                }
                List<string> sourceDirectories = new List<string>();
                // Order matters because findFile returns the first directory that holds the file.
                // The configuration file's directory is preferred and the deployment directory is
                // the fallback; with no configuration file, only the deployment directory is
                // searched.
                if (testRunConfigFileName != null) {
                    string directory = Path.GetDirectoryName(testRunConfigFileName);
                    sourceDirectories.Add(directory);
                }
                sourceDirectories.Add(deploymentDir);
                return sourceDirectories;
            }
        }

        #endregion

        #region RunContextProxy

        /// <summary>
        /// Stands in for the run context the adapter expects. The base class is given the type to
        /// impersonate, which createRunContext chooses, and Invoke answers calls from the fields
        /// here.
        /// </summary>
        class RunContextProxy : RealProxy {
            IResultSink resultSink;
            IExecutionRunConfiguration runConfig;
            IContextAccessor runContextVariables = new ContextAccessor();

            public RunContextProxy(IResultSink resultSink, TestRunConfiguration runConfiguration, 
                List<TestElement> testElements, Type runContextType) : base(runContextType) {

                this.resultSink = resultSink;
                this.runConfig = new RunConfig(runConfiguration, testElements.ToArray());
            }

            /// <summary>
            /// Calls arrive as messages and are dispatched on the member name; each of the three
            /// property getters returns its field with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage request) {
                IMethodCallMessage callMessage = (IMethodCallMessage)request;
                switch (callMessage.MethodName) {
                    case "get_RunConfig": {
                            return new ReturnMessage(runConfig, new object[0], 0, callMessage.LogicalCallContext, callMessage);
                        }
                    case "get_ResultSink": {
                            return new ReturnMessage(resultSink, new object[0], 0, callMessage.LogicalCallContext, callMessage);
                        }
                    case "get_RunContextVariables": {
                            return new ReturnMessage(runContextVariables, new object[0], 0, callMessage.LogicalCallContext, callMessage);
                        }
                    default: {
                            // Log. Assume void.
                            System.Diagnostics.Trace.WriteLine("Unknown MethodName: " + callMessage.MethodName);
                            return new ReturnMessage(typeof(void), new object[0], 0, callMessage.LogicalCallContext, callMessage);
                        }
                }
            }
        }

        #endregion

        #region RunConfig

        /// <summary>
        /// The run configuration handed to the adapter through the proxy's RunConfig; it carries
        /// the run's test elements and a TestRun that wraps the configuration built in run.
        /// </summary>
        class RunConfig : IExecutionRunConfiguration {
            ITestElement[] testElements;
            TestRun testRun;

            public RunConfig(TestRunConfiguration runConfiguration, ITestElement[] testElements) {
                this.testElements = testElements;
                testRun = (TestRun)Activator.CreateInstance(typeof(TestRun), true);
                testRun.RunConfiguration = runConfiguration;
            }

            public ITestElement[] TestElements {
                get { return testElements; }
            }

            public TestRun TestRun {
                get { return testRun; }
            }
        }

        #endregion

        #region TestContext

        /// <summary>
        /// Per-run test context shared by every adapter Run call. Properties and
        /// TestContextVariables belong to this object, while ResultSink and RunContextVariables are
        /// read from the run context on each access.
        /// </summary>
        [Serializable]
        class TestContext : ITestContext {
            IRunContext runContext;
            IDictionary<string, object> properties = new Dictionary<string, object>();
            IContextAccessor testContextVariables = new ContextAccessor();

            public TestContext(IRunContext runContext) {
                this.runContext = runContext;
            }

            public IDictionary<string, object> Properties {
                get { return properties; }
            }

            public IResultSink ResultSink {
                get { return runContext.ResultSink; }
            }

            public IContextAccessor RunContextVariables {
                get { return runContext.RunContextVariables; }
            }

            public IContextAccessor TestContextVariables {
                get { return testContextVariables; }
            }
        }

        #endregion

        #region ContextAccessor

        [Serializable]
        class ContextAccessor : IContextAccessor {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            public void AddDoubleValue(string key, double value) {
                dictionary.Add(key, value);
            }

            public void AddIntValue(string key, int value) {
                dictionary.Add(key, value);
            }

            public void AddObject(string key, object value) {
                dictionary.Add(key, value);
            }

            public void AddStringValue(string key, string value) {
                dictionary.Add(key, value);
            }

            public void RemoveValue(string key) {
                dictionary.Remove(key);
            }

            public int Count {
                get { return dictionary.Count; }
            }

            /// <summary>
            /// For a missing key or a null value, getValue returns null, and unboxing that null to
            /// double throws NullReferenceException. GetIntValue behaves the same way, while
            /// GetObject and GetStringValue simply return null.
            /// </summary>
            public double GetDoubleValue(string key) {
                return (double)getValue(key);
            }

            public IDictionaryEnumerator GetEnumerator() {
                return dictionary.GetEnumerator();
            }

            public int GetIntValue(string key) {
                return (int)getValue(key);
            }

            public object GetObject(string key) {
                return getValue(key);
            }

            public string GetStringValue(string key) {
                return (string)getValue(key);
            }

            object getValue(string key) {
                object value;
                if (dictionary.TryGetValue(key, out value) && value != null) {
                    return value;
                }
                string memberName = new System.Diagnostics.StackFrame(1).GetMethod().Name;
                System.Diagnostics.Trace.WriteLine(memberName + ": " + key);
                return null;
            }
        }

        #endregion

        #region ResultSink

        /// <summary>
        /// Turns adapter messages into framework results for the listener. totalTests starts at the
        /// element count and grows as aggregated results expand into several rows. IsFailure
        /// becomes true once any Failed outcome is mapped and is never reset.
        /// </summary>
        class ResultSink : IResultSink {
            ITestListener testListener;
            int totalTests;

            public bool IsFailure { get; private set; }

            public ResultSink(ITestListener testListener, int totalTests) {
                this.testListener = testListener;
                this.totalTests = totalTests;
            }

            public void AddResult(TestMessage testMessage) {
                // An aggregation with inner results is reported as one result per inner result; a
                // null or empty inner list falls through and is handled as a single message.
                if (testMessage is TestResultAggregation) {
                    TestResultAggregation aggregatedResult = (TestResultAggregation)testMessage;
                    TestResult[] innerResults = aggregatedResult.InnerResults;
                    if (innerResults != null && innerResults.Length > 0) {
                        addResults(innerResults);
                        return;
                    }
                }
                addResult(testMessage, null);
            }

            void addResults(TestResult[] innerResults) {
                // The aggregation was already counted as one test, so only the extra rows are
                // added: a total of 5 with a 3-row aggregation becomes 7.
                totalTests += innerResults.Length - 1;
                // Rows are numbered from 0, and testFinished appends the number to the name,
                // giving ids such as 'Ns.Type.Method(0)' and 'Ns.Type.Method(1)'.
                int dataRow = 0;
                foreach (TestResult result in innerResults) {
                    addResult(result, dataRow);
                    ++dataRow;
                }
            }

            void addResult(TestMessage testMessage, object dataRow) {
                // Reached only from addResults, when an inner result is itself an aggregation with
                // inner results. Its children go back through AddResult, so the outer row number
                // is dropped and plain children are reported without one.
                if (testMessage is TestResultAggregation) {
                    TestResultAggregation aggregatedResult = (TestResultAggregation)testMessage;
                    TestResult[] innerResults = aggregatedResult.InnerResults;
                    if (innerResults != null && innerResults.Length > 0) {
                        totalTests += innerResults.Length - 1;
                        foreach (TestResult result in innerResults) {
                            AddResult(result);
                        }
                        return;
                    }
                }
                if (testMessage is TestResult) {
                    testFinished((TestResult)testMessage, dataRow);
                } else if (testMessage is RunOutputTestResultMessage) {
                    output((RunOutputTestResultMessage)testMessage);
                } else testListener.WriteLine("Unknown TestMessage: " + testMessage, Category.Warning);
            }

            void output(RunOutputTestResultMessage runOutputTestResultMessage) {
                writeOutput(runOutputTestResultMessage.StdOut);
                writeError(runOutputTestResultMessage.StdErr);
            }

            void testFinished(TestResult result, object dataRow) {
                writeOutput(result.StdOut);
                writeError(result.StdErr);

                string name = result.Test.HumanReadableId;
                if (dataRow != null) {
                    name += "(" + dataRow + ")";
                }

                AlneRio.Framework.TestResult tdResult = new AlneRio.Framework.TestResult();
                tdResult.Name = name;
                tdResult.TimeSpan = result.Duration;
                tdResult.State = toTestState(result.Outcome);

                ITestElement testElement = result.Test;
                // Unrunnable elements report their non-runnable reason and no stack trace.
                if (testElement.IsRunnable) {
                    tdResult.Message = result.ErrorMessage;
                    tdResult.StackTrace = result.ErrorStackTrace;
                } else {
                    tdResult.Message = testElement.ErrorMessageForNonRunnable;
                }

                // For failures, any extension result the message carries is appended after the
                // stack trace.
                if (result.Outcome == TestOutcome.Failed) {
                    ITestResultExtension extension = result as ITestResultExtension;
                    if (extension != null) {
                        object extensionResult = extension.ExtensionResult;
                        if (extensionResult != null) {
                            tdResult.StackTrace += extensionResult;
                        }
                    }
                }

                // The current total is sent, so while data rows expand, the listener sees the
                // total rise between results.
                tdResult.TotalTests = totalTests;
                testListener.TestFinished(tdResult);
            }

            /// <summary>
            /// Only Failed sets IsFailure, so Error and Inconclusive outcomes are reported as
            /// ignored without failing the run. Timeout, Aborted and PassedButRunAborted fall
            /// through to the warning and are also ignored.
            /// </summary>
            TestState toTestState(TestOutcome testOutcome) {
                switch (testOutcome) {
                    case TestOutcome.Passed: return TestState.Passed;
                    case TestOutcome.Failed:
                        IsFailure = true;
                        return TestState.Failed;
                    case TestOutcome.Error:
                    case TestOutcome.Inconclusive:
                    case TestOutcome.NotRunnable:
                        return TestState.Ignored;

                    // Unused.
                    case TestOutcome.Timeout:
                    case TestOutcome.Aborted:
                    case TestOutcome.PassedButRunAborted:
                        break;
                }
                testListener.WriteLine("Unknown TestOutcome: " + testOutcome, Category.Warning);
                return TestState.Ignored;
            }

            /// <summary>
            /// StringReader.ReadLine splits on \n, \r or \r\n, so each line reaches the listener as
            /// its own Output entry; null or empty text writes nothing.
            /// </summary>
            void writeOutput(string stdOut) {
                if (stdOut != null) {
                    using (StringReader reader = new StringReader(stdOut)) {
                        while (true) {
                            string line = reader.ReadLine();
                            if (line == null) {
                                break;
                            }
                            testListener.WriteLine(line, Category.Output);
                        }
                    }
                }
            }

            void writeError(string stdErr) {
                if (stdErr != null) {
                    using (StringReader reader = new StringReader(stdErr)) {
                        while (true) {
                            string line = reader.ReadLine();
                            if (line == null) {
                                break;
                            }
                            testListener.WriteLine(line, Category.Error);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Set by run just before FindTestElements and read by AssignIsRunnable when it deploys
        /// items. After a run it still points at that run's disposed deployer.
        /// </summary>
        protected ItemDeployer ItemDeployer { get; private set; }

        public TestRunState RunAssembly(ITestListener testListener, Assembly assembly) {
            return run(testListener, assembly, new AssemblyFilter());
        }

        /// <summary>
        /// Only methods and types are supported; any other member kind, such as a property, gives a
        /// warning and TestRunState.Error without running anything.
        /// </summary>
        public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member) {
            if (member is MethodInfo) {
                return run(testListener, assembly, new MethodFilter((MethodInfo)member));
            }
            if (member is Type) {
                return run(testListener, assembly, new TypeFilter((Type)member));
            }
            testListener.WriteLine("Unsupported member type: " + member.GetType().Name, Category.Warning);
            return TestRunState.Error;
        }

        public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns) {
            return run(testListener, assembly, new NamespaceFilter(ns));
        }

        TestRunState run(ITestListener testListener, Assembly assembly, IFilter filter) {
            // The working directory is both where items are copied and the deployment directory
            // reported to tests.
            string deploymentDir = Directory.GetCurrentDirectory();
            // Also kept in a local so that the finally block disposes this run's deployer,
            // deleting its copied files even when run returns NoTests or throws.
            ItemDeployer itemDeployer = ItemDeployer = new SmartItemDeployer(testListener, deploymentDir);
            try {
                // Category lists are read from the AppDomain slots at call time, so an
                // AlneRioOptions instance that is alive around the call applies to this run.
                CategoryFilter categoryFilter = new CategoryFilter(Framework.Options.AlneRioOptions.IncludeCategories, Framework.Options.AlneRioOptions.ExcludeCategories);
                List<TestElement> testElements = FindTestElements(filter, categoryFilter, assembly);
                if (testElements.Count == 0) {
                    return TestRunState.NoTests;
                }
                // The adapter type comes from the first element only, and that one adapter runs
                // every element; Type.GetType throws if the type cannot be loaded.
                Type type = Type.GetType(testElements[0].Adapter, true);
                ITestAdapter testAdapter = (ITestAdapter)Activator.CreateInstance(type);
                TestRunConfiguration runConfiguration = new TestRunConfiguration("AlneRio", "AlneRio.testrunconfig");
                // Both flags are set through reflection to turn off the configuration's own
                // deployment and out-of-process execution. Deployment is left to the ItemDeployer,
                // and tests run in this process.
                typeof(TestRunConfiguration).GetProperty("IsDeploymentEnabled").SetValue(runConfiguration, false, null);
                typeof(TestRunConfiguration).GetProperty("IsExecutedOutOfProc").SetValue(runConfiguration, false, null);

                ResultSink resultSink = new ResultSink(testListener, testElements.Count);
                IRunContext runContext = createRunContext(resultSink, runConfiguration, testElements);

                // The adapter is driven in a fixed order: Initialize with the proxied run context,
                // Run for each element with one shared TestContext, then PreTestRunFinished and
                // Cleanup.
                testAdapter.Initialize(runContext);

                ITestContext context = new TestContext(runContext);
                context.Properties["TestDeploymentDir"] = deploymentDir;
                context.Properties["DeploymentDirectory"] = deploymentDir;

                // Run each test.
                foreach (TestElement testElement in testElements) {
                    testAdapter.Run(testElement, context);
                }

                testAdapter.PreTestRunFinished(runContext);
                testAdapter.Cleanup();

                // Only Failed outcomes, tracked by ResultSink, fail the run; ignored, errored and
                // unrunnable tests still give Success.
                if (resultSink.IsFailure) {
                    return TestRunState.Failure;
                }
                return TestRunState.Success;
            } finally {
                if (itemDeployer != null) ((IDisposable)itemDeployer).Dispose();
            }
        }

        internal abstract List<TestElement> FindTestElements(IFilter filter, CategoryFilter categoryFilter, Assembly assembly);

        /// <summary>
        /// Rules are checked in order, and the first that applies marks the element unrunnable with
        /// its reason: explicit ignore, category filter, HostType attribute, then deployment. This
        /// method never marks an element runnable; when every item deploys, the element is left as
        /// it was.
        /// </summary>
        internal void AssignIsRunnable(TestElement testElement, bool ignore, CategoryFilter categoryFilter, IList<string> testCategories, bool hasHostType) {
            if (ignore) {
                string message = "Ignoring test.";
                if (!string.IsNullOrEmpty(testElement.Description)) {
                    // For example, a description 'Slow' gives 'Ignoring test. Slow'.
                    message += " " + testElement.Description;
                }
                testElement.AssignIsRunnable(false, message);
            } else if (!categoryFilter.Include(testCategories, out string message)) {
                testElement.AssignIsRunnable(false, message);
            } else if (hasHostType) {
                testElement.AssignIsRunnable(false, "Skipping test with HostType attribute.");
            } else {
                // Deploy items.
                foreach (DeploymentItem deploymentItem in testElement.DeploymentItems) {
                    string errorMessage;
                    // Deployment stops at the first item that fails. Items already copied stay
                    // listed in DeployedFiles and are deleted when run disposes the deployer.
                    bool deployed = ItemDeployer.TryDeployItem(deploymentItem.Path, deploymentItem.OutputDirectory, out errorMessage);
                    if (!deployed) {
                        testElement.AssignIsRunnable(false, errorMessage);
                        return;
                    }
                }
            }
        }

        IRunContext createRunContext(IResultSink resultSink, TestRunConfiguration runConfiguration, List<TestElement> testElements) {
            Type runContextType = typeof(IRunContext);
            if (MSTestVersion >= new Version("10.0.0.0")) {
                // IRunContext was moved in Visual Studio 2010.
                string typeName = string.Format("Microsoft.VisualStudio.TestTools.Agent.RunContext, Microsoft.VisualStudio.QualityTools.AgentObject, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", MSTestVersion);
                runContextType = Type.GetType(typeName, true);
            } else if (MSTestVersion == new Version("2.0.0.0")) {
                runContextType = Type.GetType("Microsoft.VisualStudio.TestTools.Agent.RunContext, Microsoft.VisualStudio.QualityTools.AgentObject, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", true);
            }
            RunContextProxy proxy = new RunContextProxy(resultSink, runConfiguration, testElements, runContextType);
            return (IRunContext)proxy.GetTransparentProxy();
        }

        /// <summary>
        /// Taken from the version of the assembly that defines ITip.
        /// </summary>
        protected Version MSTestVersion => typeof(ITip).Assembly.GetName().Version;
    }
}
