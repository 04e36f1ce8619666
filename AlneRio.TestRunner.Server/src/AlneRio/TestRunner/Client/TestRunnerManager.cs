using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner.Client {
    /// <summary>
    /// Lives in Visual Studio at a tcp URL: the runner process hands it its runner, and it is the
    /// sponsor that keeps that runner's lease alive until the manager is disposed, after which the
    /// lease lapses and the runner process exits.
    /// </summary>
    public class TestRunnerManager : MarshalByRefObject, ITestRunnerManager, ISponsor, IDisposable {
        readonly string url;
        readonly ManualResetEvent testRunnerSet = new ManualResetEvent(false);
        ITestRunner testRunner;
        bool disposed;

        public TestRunnerManager(string uri) {
            var channel = RemotingServicesUtilities.EnsureChannelRegistered();
            RemotingServices.Marshal(this, uri);
            url = channel.GetUrlsForUri(uri)[0];
        }

        public override object InitializeLifetimeService() {
            return null;
        }

        public string GetUrl() {
            return url;
        }

        public void SetTestRunner(ITestRunner testRunner) {
            this.testRunner = testRunner;
            testRunnerSet.Set();
        }

        /// <summary>
        /// Null when no runner was handed in, or when its process has gone, so that a new one is
        /// started.
        /// </summary>
        public ITestRunner GetTestRunner() {
            if (testRunner != null) {
                try {
                    ((MarshalByRefObject)testRunner).GetLifetimeService();
                } catch (Exception) {
                    testRunner = null;
                    testRunnerSet.Reset();
                }
            }
            return testRunner;
        }

        public ITestRunner WaitForTestRunner(TimeSpan timeout) {
            return testRunnerSet.WaitOne(timeout) ? testRunner : null;
        }

        public TimeSpan Renewal(ILease lease) {
            return disposed ? TimeSpan.Zero : TimeSpan.FromSeconds(10);
        }

        public void Dispose() {
            disposed = true;
            RemotingServices.Disconnect(this);
        }
    }

    public class NoTestRunnerException : Exception {
        public NoTestRunnerException(string message) : base(message) {
        }
    }
}
