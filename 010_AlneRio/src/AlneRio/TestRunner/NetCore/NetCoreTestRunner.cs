using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Xml;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;

namespace AlneRio.TestRunner.NetCore {
    /// <summary>
    /// Runs a .NET Core test assembly through AlneRio.NetCore.TestRunner.NetCoreTestRunner, which
    /// starts AlneRio.NetCore.AdHoc and reads its answers; in an AppDomain of its own that carries
    /// the debug flag and, when sited, the DTE that the debugger is attached with.
    /// </summary>
    public class NetCoreTestRunner : Component, ITestRunner, IConfigurationSectionHandler {
        readonly bool debug;
        AppDomainTestRunner testRunner;

        public NetCoreTestRunner(bool debug) {
            this.debug = debug;
        }

        public object Create(object parent, object configContext, XmlNode section) {
            return this;
        }

        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
            var type = typeof(AlneRio.NetCore.TestRunner.NetCoreTestRunner);
            string location = type.Assembly.Location;
            using (var appDomainTestRunner = new AppDomainTestRunner(location, type.FullName, Path.GetDirectoryName(location), null, ApartmentState.MTA, null)) {
                appDomainTestRunner.AppDomain.SetData("debug", debug);
                using (new DTEInitializer(Site, appDomainTestRunner.AppDomain, assemblyPath)) {
                    testRunner = appDomainTestRunner;
                    try {
                        return appDomainTestRunner.Run(testListener, traceListener, assemblyPath, testPath);
                    } finally {
                        testRunner = null;
                    }
                }
            }
        }

        public void Abort() {
            AppDomainTestRunner running = testRunner;
            if (running != null) {
                running.Abort();
            }
        }
    }
}
