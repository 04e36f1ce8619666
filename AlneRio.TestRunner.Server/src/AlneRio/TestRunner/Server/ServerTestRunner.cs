/*
 * Runs one test assembly by trying configured test runners in turn inside this process. Run sets
 * the current directory to the assembly's folder and takes the runner list from the constructor or
 * from configuration. For each runner that passes the filters, it either reuses a cached resident
 * AppDomainTestRunner or builds a per-domain one, prepares the DTE and options for that domain,
 * and calls it. The first non-null result ends the loop; errors go to the trace listener and the
 * next runner is tried. RunStarted and RunFinished bracket every call, and Abort forwards to
 * whichever runner is active.
 */
using System;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Configuration;
using System.Runtime.Remoting.Lifetime;
using System.Xml;

using AlneRio.Configuration;
using AlneRio.Framework;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;
using Internal.Rothko;

namespace AlneRio.TestRunner.Server {
    public class ServerTestRunner : Component, ITestRunner, IConfigurationSectionHandler {
        /// <summary>
        /// Resident runners obtained here are reused across runs and released only when this
        /// component is disposed.
        /// </summary>
        ResidentTestRunnerCache _residentTestRunnerCache = new ResidentTestRunnerCache();

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // The runner domains are unloaded only on Dispose, never from the finalizer thread.
            if (disposing) _residentTestRunnerCache.Dispose();
        }

        /// <summary>
        /// Set only by the params constructor; when null, Run reloads the list from configuration
        /// on each call.
        /// </summary>
        TestRunnerInfo[] testRunners;
        string _testRunnerConfigPath;
        /// <summary>
        /// The runner of the attempt in progress, kept for Abort; each attempt's finally block
        /// clears it.
        /// </summary>
        ITestRunner _testRunner;
        ISponsor _sponsor;

        public event EventHandler<EventArgs> RunStarted;
        public event EventHandler<EventArgs> RunFinished;

        public object Create(object parent, object configContext, XmlNode section) {
            XmlAttribute attribute = section.Attributes["testRunnerConfigPath"];
            if (attribute != null) {
                _testRunnerConfigPath = attribute.Value;
            }
            return this;
        }

        public ServerTestRunner() {
        }

        public ServerTestRunner(params TestRunnerInfo[] testRunners) {
            this.testRunners = testRunners;
        }

        public ServerTestRunner(string testRunnerConfigPath)
            : this(testRunnerConfigPath, null) {
        }

        public ServerTestRunner(string testRunnerConfigPath, ISponsor sponsor) {
            _testRunnerConfigPath = testRunnerConfigPath;
            _sponsor = sponsor;
        }

        /// <summary>
        /// With a sponsor, the lease starts at 10 s, calls do not extend it, and the sponsor gets 5
        /// s to answer each renewal, so the object stays alive only while the sponsor keeps
        /// renewing. Without a sponsor, the base lease is returned unchanged.
        /// </summary>
        public override object InitializeLifetimeService() {
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (_sponsor != null) {
                lease.InitialLeaseTime = TimeSpan.FromSeconds(10);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(5);
                lease.Register(_sponsor);
            }
            return lease;
        }

        public TestRunResult Run(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath) {
            TestRunResult result = null;
            try {
                // Paired with RunFinished in the outer finally, so listeners see both events even
                // when setup throws.
                if (RunStarted != null) RunStarted(this, EventArgs.Empty);
                string assemblyDir = Path.GetDirectoryName(assemblyPath);
                // Tests resolve relative paths against the assembly folder; the old directory
                // comes back when the block exits.
                using (CurrentDirectorySetter cds = new CurrentDirectorySetter(assemblyDir)) {
                    string testAssemblyConfigPath =
                            assemblyPath + ".config";
                    // Only an existing Tests.dll.config beside Tests.dll is used, and only
                    // per-domain runners receive it.
                    if (!File.Exists(testAssemblyConfigPath)) testAssemblyConfigPath = null;

                    // CodeBase is a URI, so it is turned into a local path; its folder is handed
                    // to the configuration service.
                    string location = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                    string locationDir = Path.GetDirectoryName(location);

                    Registry registry = new Registry();
                    TestRunnerInfo[] runners = this.testRunners;
                    if (runners == null) {
                        AlneRio.Configuration.AlneRioConfigurationService configService =
                            new AlneRio.Configuration.AlneRioConfigurationService(locationDir, _testRunnerConfigPath);

                        AlneRio.Configuration.AlneRioConfiguration config = configService.GetConfig(registry);
                        runners = config.TestRunners;
                    }
                    CandidateContext candidateContext = new CandidateContext(assemblyPath);
                    foreach (TestRunnerInfo testRunnerInfo in runners) {
                        // A negative priority disables a runner; a missing runner assembly or a
                        // failed candidate check also skips it.
                        if (testRunnerInfo.Priority < 0) continue;
                        string testRunnerPath = testRunnerInfo.AssemblyFullPath;
                        if (!File.Exists(testRunnerPath)) continue;
                        if (!candidateContext.IsCandidateTestRunner(testRunnerInfo)) continue;

                        OptionsInitializer optionsInitializer = null;
                        DTEInitializer dteInitializer = null;
                        IDisposable testRunnerDisposable = null;
                        try {
                            AppDomain appDomain;
                            switch (testRunnerInfo.TestRunnerType) {
                                case AlneRio.Configuration.TestRunnerType.Resident:

                                    // Resident runners come from the shared cache and outlive this
                                    // attempt, so they are not disposed here; the DTE is theirs
                                    // for this attempt, as the ad-hoc runner's defaults expect.
                                    AppDomainTestRunner residentTestRunner =
                                        _residentTestRunnerCache.GetTestRunner(
                                            testRunnerPath, testRunnerInfo.TypeName, testRunnerInfo.ApartmentState);

                                    // Not stored in testRunnerDisposable, so the cache keeps the
                                    // domain alive after this attempt.
                                    _testRunner = residentTestRunner;
                                    appDomain = residentTestRunner.AppDomain;
                                    dteInitializer = new DTEInitializer(this.Site, appDomain, assemblyPath);
                                    break;

                                case AlneRio.Configuration.TestRunnerType.PerDomain:

                                    string assemblyFriendlyName = TargetFrameworkUtilities.FindTargetFrameworkName(assemblyPath);
                                    AppDomainTestRunner perDomainTestRunner = new AppDomainTestRunner(
                                                                testRunnerPath, testRunnerInfo.TypeName,
                                                                assemblyDir, testAssemblyConfigPath,
                                                                testRunnerInfo.ApartmentState,
                                                                assemblyFriendlyName);
                                    _testRunner = perDomainTestRunner;
                                    // Disposed in finally after this single attempt, so each run
                                    // gets a fresh domain.
                                    testRunnerDisposable = perDomainTestRunner;
                                    appDomain = perDomainTestRunner.AppDomain;
                                    dteInitializer = new DTEInitializer(this.Site, appDomain, assemblyPath);
                                    break;

                                case AlneRio.Configuration.TestRunnerType.None:
                                    // Thrown into the catch below, so it is traced and the next
                                    // runner is tried.
                                    throw new Exception(
                                        "No test runner type defined in registry (e.g. 'TypeName' or 'TypeName_Resident')."
                                        );

                                default:
                                    throw new Exception(
                                        "Unknown test runner type '" + testRunnerInfo.TestRunnerType + "'."
                                        );
                            }
                            // Applies to the domain chosen above and, like the DTE initializer,
                            // lives only for this attempt.
                            optionsInitializer = new OptionsInitializer(appDomain);
                            // Summaries that name no runner get this runner's name, and both
                            // listeners are wrapped in proxies before they enter the domain.
                            result = _testRunner.Run(
                                 new ProxyTestListener(new NamingTestListener(testListener, testRunnerInfo.Name)),
                                 new ProxyTraceListener(traceListener),
                                 assemblyPath, testPath);
                            // Null means this runner produced nothing, so the loop moves on; if
                            // every runner yields null or fails, Run returns null.
                            if (result != null) break;
                        } catch (Exception ex) {
                            // One runner's failure is reported between banner lines and does not
                            // stop the loop.
                            traceListener.WriteLine(
                                "=== ERROR IN TEST RUNNER: " + testRunnerInfo.Name + " ===", Category.Error);
                            traceListener.WriteLine(ex.ToString(), Category.Error);
                            traceListener.WriteLine(
                                "=================================================", Category.Error);

                        } finally {
                            if (optionsInitializer != null) optionsInitializer.Dispose();
                            if (dteInitializer != null) dteInitializer.Dispose();
                            if (testRunnerDisposable != null) testRunnerDisposable.Dispose();
                            _testRunner = null;
                        }
                    }
                }
            } catch (XmlException ex) {
                // Reached only by errors outside the per-runner try, such as while loading the
                // configuration; the XML message is shown with a hint instead of a stack trace.
                traceListener.WriteLine("Check your 'App.config' file.", Category.Error);
                traceListener.WriteLine(ex.Message, Category.Error);
            } catch (Exception ex) {
                // Logged with the runtime version; Run still returns any result already obtained.
                traceListener.WriteLine(ex.ToString(), Category.Error);
                traceListener.WriteLine("Environment: " + Environment.Version, Category.Error);
            } finally {
                if (RunFinished != null) RunFinished(this, EventArgs.Empty);
            }
            return result;
        }

        public void Abort() {
            // Read once: the attempt's finally block may clear the field on another thread.
            ITestRunner testRunner = _testRunner;
            if (testRunner != null) {
                testRunner.Abort();
            }
        }

        #region Crufty helper classes

        /// <summary>
        /// The current directory is process-wide, so it changes for the whole process during the
        /// run.
        /// </summary>
        class CurrentDirectorySetter : IDisposable {
            string pushDir;

            public CurrentDirectorySetter(string dir) {
                pushDir = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(dir);
            }

            public void Dispose() {
                Directory.SetCurrentDirectory(pushDir);
            }
        }

        /// <summary>
        /// A runner name set by the runner itself is kept; only summaries whose TestRunner is null
        /// are filled in.
        /// </summary>
        class NamingTestListener : ITestListener {
            ITestListener testListener;
            string testRunnerName;

            public NamingTestListener(ITestListener testListener, string testRunnerName) {
                this.testListener = testListener;
                this.testRunnerName = testRunnerName;
            }

            public void TestFinished(TestResultSummary summary) {
                if (summary.TestRunner == null) {
                    summary.TestRunner = testRunnerName;
                }
                testListener.TestFinished(summary);
            }
        }
        #endregion
    }
}
