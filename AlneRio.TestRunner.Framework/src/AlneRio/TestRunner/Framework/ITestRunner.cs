namespace AlneRio.TestRunner.Framework {
    /// <summary>
    /// A runner as the add-in and the runner process see it; it crosses process and AppDomain
    /// borders.
    /// </summary>
    public interface ITestRunner {
        /// <summary>
        /// Runs testPath (a cref, or null for the whole assembly) in assemblyPath; null means this
        /// runner ran nothing.
        /// </summary>
        TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath);

        void Abort();
    }

    public interface ITestListener {
        void TestFinished(TestResultSummary summary);
    }

    public interface ITraceListener {
        void WriteLine(string text, AlneRio.Framework.Category category);
    }

    /// <summary>
    /// A runner whose command is hidden while it is unavailable.
    /// </summary>
    public interface IDynamicTestRunner {
        bool Available { get; }
    }

    /// <summary>
    /// What a runner needs done before a run.
    /// </summary>
    public interface ITestRunnerInfo {
        bool BuildRequired { get; }
        bool SaveAllRequired { get; }
        System.Collections.IDictionary BuildGlobalProperties { get; }
    }

    /// <summary>
    /// Told when a whole run, over all targets, starts and finishes.
    /// </summary>
    public interface ITestRunnerListener {
        void RunStarted(object sender, System.EventArgs e);
        void RunFinished(object sender, System.EventArgs e);
    }

    /// <summary>
    /// Lives in Visual Studio; the runner process hands it its runner.
    /// </summary>
    public interface ITestRunnerManager {
        ITestRunner GetTestRunner();
        string GetUrl();
        ITestRunner WaitForTestRunner(System.TimeSpan timeout);
        void SetTestRunner(ITestRunner testRunner);
    }
}
