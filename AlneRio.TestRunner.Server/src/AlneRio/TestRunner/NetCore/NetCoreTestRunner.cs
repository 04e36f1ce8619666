using System;
using System.ComponentModel;
using System.Configuration;
using System.Xml;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;

namespace AlneRio.TestRunner.NetCore {
    /// <summary>
    /// Runs a .NET Core test assembly through AlneRio.NetCore.TestRunner.NetCoreTestRunner, which
    /// starts AlneRio.NetCore.AdHoc and reads its answers. That runner takes the debug flag and the
    /// DTE (to attach the debugger with) from its AppDomain's data, which is set for the run.
    /// </summary>
    public class NetCoreTestRunner : Component, ITestRunner, IConfigurationSectionHandler {
        readonly bool debug;
        AlneRio.NetCore.TestRunner.NetCoreTestRunner testRunner;

        public NetCoreTestRunner(bool debug) {
            this.debug = debug;
        }

        public object Create(object parent, object configContext, XmlNode section) {
            return this;
        }

        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
            AppDomain domain = AppDomain.CurrentDomain;
            domain.SetData("debug", debug);
            domain.SetData("DTE", GetService(typeof(EnvDTE.DTE)));
            try {
                testRunner = new AlneRio.NetCore.TestRunner.NetCoreTestRunner();
                var adaptorTestListener = new AdaptorTestListener(testListener, traceListener);
                var startTime = DateTime.Now;
                var testRunState = testRunner.Run(adaptorTestListener, assemblyPath, testPath);
                return AdaptorTestRunnerUtilities.ToTestResultSummary(testRunState, adaptorTestListener, startTime);
            } finally {
                testRunner = null;
                domain.SetData("debug", null);
                domain.SetData("DTE", null);
            }
        }

        public void Abort() {
            var running = testRunner;
            if (running != null) {
                running.Abort();
            }
        }
    }
}
