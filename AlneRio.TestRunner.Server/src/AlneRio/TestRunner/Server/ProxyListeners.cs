/*
 * Wraps a test listener and a trace listener in MarshalByRefObject forwarders, so that a runner's
 * AppDomain reaches them by reference. Calls made there run on the wrapped listener in the domain
 * where the wrapper was created.
 */
using System;
using AlneRio.Framework;
using AlneRio.TestRunner.Framework;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.TestRunner.Server {
    /// <summary>
    /// Passes a listener by reference into a runner's AppDomain.
    /// </summary>
    public class ProxyTestListener : MarshalByRefObject, ITestListener {
        readonly ITestListener testListener;

        public ProxyTestListener(ITestListener testListener) {
            this.testListener = testListener;
        }

        /// <summary>
        /// A null lease keeps the proxy valid for a run of any length.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        public void TestFinished(TestResultSummary summary) {
            testListener.TestFinished(summary);
        }
    }

    public class ProxyTraceListener : MarshalByRefObject, ITraceListener {
        readonly ITraceListener traceListener;

        public ProxyTraceListener(ITraceListener traceListener) {
            this.traceListener = traceListener;
        }

        public override object InitializeLifetimeService() {
            return null;
        }

        public void WriteLine(string text, Category category) {
            traceListener.WriteLine(text, category);
        }
    }
}
