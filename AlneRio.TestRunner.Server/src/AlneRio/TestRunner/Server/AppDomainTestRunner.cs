/*
 * Hosts one runner in an AppDomain of its own by way of an AdaptorTestRunner proxy. Each Run first
 * compares the recorded build times of the folders it has tested, and on any change it unloads the
 * domain and makes a new one. It then runs the adaptor on a new thread of the chosen apartment,
 * waits for it, and rethrows that thread's exception on the caller's thread. Abort can come from
 * another thread during the wait. ResidentTestRunnerCache keeps one such runner for each runner
 * assembly, type and apartment until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.TestRunner.Server {
    /// <summary>
    /// A runner, created from its assembly path and type name, in an AppDomain of its own, run on
    /// a thread of the given apartment. When a test assembly that it ran has been rebuilt since,
    /// the domain is made anew before the next run, so that the new build is tested.
    /// Dispose unloads the domain.
    /// </summary>
    public class AppDomainTestRunner : ITestRunner, IDisposable {
        readonly string testRunnerAssemblyPath;
        readonly string typeName;
        /// <summary>
        /// Kept so that createDomain can rebuild an identical domain after an unload.
        /// </summary>
        readonly AppDomainSetup setup;
        readonly ApartmentState apartmentState;
        /// <summary>
        /// Maps each tested folder to its newest assembly write time at its last run; cleared when
        /// the domain is made anew.
        /// </summary>
        readonly Dictionary<string, DateTime> testedDirectories = new Dictionary<string, DateTime>();
        AdaptorTestRunner adaptor;
        /// <summary>
        /// Non-null only while Run waits on the thread; Abort reads it from another thread.
        /// </summary>
        Thread thread;

        public AppDomainTestRunner(string testRunnerAssemblyPath, string typeName, string appBase, string configFile, ApartmentState apartmentState, string targetFrameworkName) {
            this.testRunnerAssemblyPath = testRunnerAssemblyPath;
            this.typeName = typeName;
            this.apartmentState = apartmentState;
            setup = new AppDomainSetup {
                ApplicationBase = appBase,
                ConfigurationFile = configFile,
                TargetFrameworkName = targetFrameworkName
            };
            createDomain();
        }

        public AppDomain AppDomain { get; private set; }

        void createDomain() {
            AppDomain = AppDomain.CreateDomain(typeName, null, setup);
            // Only the adaptor is created here; the runner itself is created inside the new domain
            // at its first Run.
            adaptor = (AdaptorTestRunner)AppDomain.CreateInstanceFromAndUnwrap(
                typeof(AdaptorTestRunner).Assembly.Location, typeof(AdaptorTestRunner).FullName, false,
                BindingFlags.Default, null, new object[] { testRunnerAssemblyPath, typeName }, null, null);
        }

        /// <summary>
        /// The newest write time of the assemblies in a test assembly's folder.
        /// </summary>
        static DateTime buildTime(string directory) {
            // Only the top folder is searched. A folder with no .dll or .exe gives
            // default(DateTime) instead of throwing from Max.
            return Directory.EnumerateFiles(directory, "*.dll").Concat(Directory.EnumerateFiles(directory, "*.exe"))
                .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max();
        }

        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
            // If a folder was recorded at 10:00 and one of its files now dates from 10:05, the
            // times differ, so the domain is unloaded and the next run loads the new build. A
            // deleted file can change the time too.
            if (testedDirectories.Any(tested => buildTime(tested.Key) != tested.Value)) {
                AppDomain.Unload(AppDomain);
                testedDirectories.Clear();
                createDomain();
            }
            string directory = Path.GetDirectoryName(assemblyPath);
            // Recorded after the check, so the first run of a folder never causes a reload.
            testedDirectories[directory] = buildTime(directory);

            TestRunResult result = null;
            ExceptionDispatchInfo exception = null;
            thread = new Thread(() => {
                try {
                    result = adaptor.Run(testListener, traceListener, assemblyPath, testPath);
                } catch (ThreadAbortException) {
                    // ResetAbort keeps the abort from ending the thread with an error, so an
                    // aborted run returns null, which means that nothing ran.
                    Thread.ResetAbort();
                } catch (Exception e) {
                    // Captured here and thrown after Join, so the caller sees the runner's own
                    // exception with its stack trace.
                    exception = ExceptionDispatchInfo.Capture(e);
                }
            });
            // The apartment can only be set before Start.
            thread.SetApartmentState(apartmentState);
            thread.Start();
            thread.Join();
            thread = null;
            if (exception != null) {
                exception.Throw();
            }
            return result;
        }

        public void Abort() {
            // The runner is asked to stop first; the thread abort follows for runners that ignore
            // the request.
            adaptor.Abort();
            Thread running = thread;
            if (running != null) {
                running.Abort();
            }
        }

        public void Dispose() {
            AppDomain.Unload(AppDomain);
        }
    }

    /// <summary>
    /// Resident runners stay loaded between runs: one AppDomainTestRunner for each runner
    /// assembly, type and apartment, based in the runner's folder.
    /// </summary>
    public class ResidentTestRunnerCache : IDisposable {
        readonly Dictionary<string, AppDomainTestRunner> testRunners = new Dictionary<string, AppDomainTestRunner>();

        public AppDomainTestRunner GetTestRunner(string assemblyFullPath, string typeName, ApartmentState apartmentState) {
            // A key such as "C:\r\R.dll|Ns.Runner|STA" keeps the same runner type in two
            // apartments in separate domains.
            string key = assemblyFullPath + "|" + typeName + "|" + apartmentState;
            AppDomainTestRunner testRunner;
            if (!testRunners.TryGetValue(key, out testRunner)) {
                // The domain is based in the runner's own folder and has no configuration file and
                // no target framework name.
                testRunner = new AppDomainTestRunner(assemblyFullPath, typeName, Path.GetDirectoryName(assemblyFullPath), null, apartmentState, null);
                testRunners[key] = testRunner;
            }
            return testRunner;
        }

        public void Dispose() {
            foreach (var testRunner in testRunners.Values) {
                testRunner.Dispose();
            }
            testRunners.Clear();
        }
    }
}
