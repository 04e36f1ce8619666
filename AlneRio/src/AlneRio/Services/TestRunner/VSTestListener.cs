/*
 * Mirrors test progress in the IDE for a VSTestRunner that it registers itself with once sited,
 * after pulling every collaborator from the site's services. Run-level state lives in fields reset
 * by RunStarted: the totals, the start time and whether the output window was already shown.
 * Suite-level counts live in fields reset by SuiteStarted, and TestFinished and OutputString
 * update both as events arrive. A passed test in a suite started without a test path is labelled
 * in the output only if non-debug output arrived since the previous test. Separately, a build hook
 * clears the output pane unless the solution builder service reports that it is building.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using EnvDTE;
using TortaTec.ManagedAddIns.Services;
using AlneRio.Framework;
using AlneRio.Options;

namespace AlneRio.Services.TestRunner {
    /// <summary>
    /// Receives run, suite and test events from VSTestRunner and reflects them in the status bar,
    /// output window, task list and error list. Per-suite counts are reset by SuiteStarted; per-run
    /// totals are reset by RunStarted and summed from the suite counts in SuiteFinished.
    /// </summary>
    public class VSTestListener : Component, IVSTestListener {
        /// <summary>
        /// Length threshold for the "Test '&lt;name&gt;' failed:" header in
        /// formatFailedDescription; a longer header puts the message on its own indented line.
        /// </summary>
        public const int MAX_LINE_LENGTH = 120;

        private DTE dte;
        private AlneRio.Services.Build.SolutionBuilderService solutionBuilderService;
        private OutputWindowService outputWindowService;
        private TaskListService taskListService;
        private ErrorListService errorListService;
        private OptionPageProperties optionPageProperties;
        private VSTestRunner vsTestRunner;

        /// <summary>
        /// Per-suite counts, reset by SuiteStarted, added into the run totals by SuiteFinished, and
        /// exposed through the read-only properties at the end of the class.
        /// </summary>
        private int successCount = 0;
        private int failureCount = 0;
        private int skippedCount = 0;
        private int totalCount = 0;
        /// <summary>
        /// Latest TotalTests value reported by a finished test, used as the progress bar maximum.
        /// </summary>
        private int totalTests = 0;

        private BuildEvents buildEvents;
        /// <summary>
        /// Keeps the output window from being shown more than once per run; RunStarted clears it.
        /// </summary>
        private bool isShowingOutputWindow;

        /// <summary>
        /// Run totals; runSuiteCount counts only suites that finished at least one test.
        /// </summary>
        private int runSuiteCount;
        private int runSuccessCount;
        private int runFailureCount;
        private int runSkippedCount;
        private DateTime runStarted;

        /// <summary>
        /// showLabels is true when the current suite was started without a test path; hasOutput is
        /// set by non-debug output and cleared after each finished test.
        /// </summary>
        private bool showLabels;
        private bool hasOutput;

        /// <summary>
        /// Registration with the runner and the build hook happen only here, so no event reaches
        /// this listener before it is sited. Options fall back to a registry-backed instance when
        /// the site provides none.
        /// </summary>
        public override System.ComponentModel.ISite Site {
            get { return base.Site; }
            set {
                base.Site = value;
                if (value != null) {
                    dte = (DTE)GetService(typeof(DTE));
                    solutionBuilderService = (AlneRio.Services.Build.SolutionBuilderService)GetService(typeof(AlneRio.Services.Build.SolutionBuilderService));
                    outputWindowService = (OutputWindowService)GetService(typeof(OutputWindowService));
                    taskListService = (TaskListService)GetService(typeof(TaskListService));
                    errorListService = (ErrorListService)GetService(typeof(ErrorListService));
                    optionPageProperties = (OptionPageProperties)GetService(typeof(OptionPageProperties))
                        ?? new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
                    vsTestRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
                    vsTestRunner.AddListener(this);
                    buildEvents = dte.Events.BuildEvents;
                    buildEvents.OnBuildBegin += BuildEvents_OnBuildBegin;
                }
            }
        }

        /// <summary>
        /// Leaves the pane alone while the solution builder service reports that it is building;
        /// any other build starts with a cleared pane. Errors only go to the trace.
        /// </summary>
        private void BuildEvents_OnBuildBegin(vsBuildScope Scope, vsBuildAction Action) {
            try {
                if (solutionBuilderService.IsBuilding) return;

                outputWindowService.OutputWindowPane.Clear();
            } catch (Exception e) {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Zeroes the run totals, records the start time used for the duration in RunFinished, and
        /// clears the task list (when adding is available), the last error and the status bar.
        /// </summary>
        public void RunStarted(object sender, EventArgs e) {
            try {
                runSuiteCount = 0;
                runSuccessCount = 0;
                runFailureCount = 0;
                runSkippedCount = 0;
                runStarted = DateTime.Now;

                isShowingOutputWindow = false;

                if (taskListService.IsAddAvailable)
                    taskListService.Clear();
                errorListService.ClearLastError();
                dte.StatusBar.Clear();
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        public void RunFinished(object sender, EventArgs e) {
            try {
                // The grand total line is written only when more than one suite actually ran
                // tests; each suite has already printed its own summary line.
                if (runSuiteCount > 1) {
                    DateTime now = DateTime.Now;
                    TimeSpan span = now - runStarted;
                    string s = string.Format("========== Total Tests: {0} passed, {1} failed, {2} skipped, took {3:F2} seconds ==========", runSuccessCount, runFailureCount, runSkippedCount, span.TotalSeconds);
                    outputWindowService.WriteLine(s);
                }

                if (errorListService.ActivePointAtEndOfDocument) {
                    errorListService.MoveToLastError();
                }

                // When nothing passed or failed but something was skipped, the list holding the
                // skip entries is brought into view.
                if (runSuccessCount == 0 && runFailureCount == 0 && runSkippedCount > 0) {
                    if (taskListService.IsAddAvailable) {
                        taskListService.EnsureVisible();
                    } else {
                        errorListService.EnsureVisible();
                    }
                }

                // Example: 3 passed, 1 failed and 2 skipped with the task list available gives "3
                // Passed, 1 Failed, 2 Skipped (see 'Task List' for details)".
                string statusBarText = string.Format("{0} Passed, {1} Failed, {2} Skipped", runSuccessCount, runFailureCount, runSkippedCount);
                if (runSkippedCount > 0) {
                    if (taskListService.IsAddAvailable) {
                        statusBarText += " (see 'Task List' for details)";
                    } else {
                        statusBarText += " (see 'Error List / Messages' for details)";
                    }
                }
                dte.StatusBar.Text = statusBarText;
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        public void Aborted(object sender, EventArgs e) {
        }

        public void Exception(object sender, UnhandledExceptionEventArgs e) {
        }

        /// <summary>
        /// Starts the status bar animation that SuiteFinished stops.
        /// </summary>
        public void SuiteStarted(object sender, SuiteEventArgs e) {
            try {
                totalCount = 0;
                successCount = 0;
                failureCount = 0;
                skippedCount = 0;

                dte.StatusBar.Text = "Testing Started";
                dte.StatusBar.Animate(true, vsStatusAnimation.vsStatusAnimationGeneral);
                showLabels = string.IsNullOrEmpty(e.TestPath);
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        public void SuiteFinished(object sender, EventArgs e) {
            try {
                // A suite with no finished tests still adds its zero counts but isn't counted as a
                // suite for the total line in RunFinished.
                if (totalCount > 0) {
                    runSuiteCount++;
                }
                runFailureCount += failureCount;
                runSuccessCount += successCount;
                runSkippedCount += skippedCount;

                dte.StatusBar.Progress(false, "", 0, 1);
                dte.StatusBar.Animate(false, vsStatusAnimation.vsStatusAnimationGeneral);
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Counts a finished test, updates the progress bar and routes the test by outcome: skipped
        /// tests become task list entries or error list messages, failures go to the error list
        /// with their stack trace, and passes may be labelled in the output.
        /// </summary>
        public void TestFinished(object sender, TestEventArgs e) {
            try {
                totalCount++;
                totalTests = e.TotalTests;

                int progressValue = totalCount;
                int progressMax = totalTests;
                // Example: with TotalTests 0 and 5 tests finished the bar shows 1 of 1; with 12
                // finished out of 10 reported it shows 10 of 10.
                if (progressMax <= 0) {
                    progressMax = 1;
                }
                if (progressValue > progressMax) {
                    progressValue = progressMax;
                }
                dte.StatusBar.Progress(true, "testing", progressValue, progressMax);

                // IsExecuted is checked first, so an unexecuted test counts as skipped even if
                // failure or success is also set.
                if (!e.IsExecuted) {
                    skippedCount++;
                    dte.StatusBar.Text = e.Name + " (skipped)";

                    string skippedDescription = formatSkippedDescription(e.Message);
                    if (taskListService.IsAddAvailable) {
                        taskListService.AddTask(e.Name, skippedDescription);
                    } else {
                        errorListService.AddMessage(e.Name, skippedDescription);
                    }
                } else if (e.IsFailure) {
                    failureCount++;
                    dte.StatusBar.Text = e.Name + " (failed)";
                    showOutputWindowIfHidden();

                    string failedDescription = formatFailedDescription(e.Name, e.Message);
                    errorListService.WriteStackTrace(failedDescription, e.StackTrace, e.Name);
                } else if (e.IsSuccess) {
                    successCount++;
                    dte.StatusBar.Text = e.Name + " (passed)";

                    if (showLabels && hasOutput) {
                        outputWindowService.WriteLine("<-- " + e.Name);
                    }
                }
                // Output from the next test sets this again through OutputString.
                hasOutput = false;
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// A null or empty message gets a default description.
        /// </summary>
        private static string formatSkippedDescription(string description) {
            if (description == null || description == "") {
                return "Skipped test.";
            }

            return description;
        }

        /// <summary>
        /// Appends the message after a space when the header is at most MAX_LINE_LENGTH characters,
        /// e.g. "Test 'Foo' failed: expected 1"; otherwise it goes on a new tab-indented line
        /// unless it already begins with a line break. A null or empty message leaves the header
        /// alone.
        /// </summary>
        private static string formatFailedDescription(string name, string message) {
            string failedDescription = "Test '" + name + "' failed:";
            if (message != null && message != "") {
                if (failedDescription.Length > MAX_LINE_LENGTH) {
                    if (!message.StartsWith("\r\n") && !message.StartsWith("\n")) {
                        failedDescription += Environment.NewLine + "\t";
                    }
                }
                else {
                    failedDescription += " ";
                }
                failedDescription += message;
            }
            return failedDescription;
        }

        /// <summary>
        /// Debug output neither opens the output window nor counts as output for the passed-test
        /// label.
        /// </summary>
        public void OutputString(object sender, OutputStringEventArgs e) {
            try {
                if (e.Category != Category.Debug) {
                    showOutputWindowIfHidden();
                    hasOutput = true;
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Opens the output window only when the option is on, the IDE isn't in debug mode, and it
        /// hasn't already been opened this run.
        /// </summary>
        private void showOutputWindowIfHidden() {
            if (optionPageProperties.ActivateOutputWindow) {
                if (dte.Mode == vsIDEMode.vsIDEModeDebug) {
                    return;
                }
                if (!isShowingOutputWindow) {
                    isShowingOutputWindow = true;
                    outputWindowService.ShowIfHidden();
                }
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

        public int TotalCount {
            get { return totalCount; }
        }

        public int TotalTests {
            get { return totalTests; }
        }

        /// <summary>
        /// A zero initial lease time gives the remoting lease no expiry, so remoting doesn't
        /// disconnect this object for an expired lease; the time can only be set while the lease is
        /// in its initial state.
        /// </summary>
        public override object InitializeLifetimeService() {
            System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial) {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }
    }
}
