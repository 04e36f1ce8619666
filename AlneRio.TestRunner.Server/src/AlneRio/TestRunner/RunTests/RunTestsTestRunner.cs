/*
 * Picks one of three inner runners for each run and forwards Run and Abort to it. Create builds a
 * client runner, a new-process runner and a .NET Core runner from the same configuration section.
 * The Site setter adds them to this component's container, which sites them so they can reach host
 * services. Run sends .NET Core assemblies to the .NET Core runner, other assemblies to the client
 * runner when process caching or debugging is on, and otherwise to the new-process runner. It
 * passes the current project on when the chosen runner accepts one. Create must be called before
 * the component is sited.
 */
using System.ComponentModel;
using System.Configuration;
using System.Xml;

using AlneRio.Options;
using AlneRio.TestRunner.Framework;

using EnvDTE;
using TortaTec.EnvDte;
using AlneRio.TestRunner.NetCore;
using AlneRio.TestRunner.NewProcess;
using AlneRio.TestRunner.Server;
using AlneRio.Services.TestRunner;

namespace AlneRio.TestRunner.RunTests {
    public class RunTestsTestRunner
        : Component, IProjectTestRunner, ITestRunner, IConfigurationSectionHandler {
        bool debug;
        /// <summary>
        /// Remembered so Abort reaches the runner of the current run; Abort then clears it.
        /// </summary>
        ITestRunner activeTestRunner;
        OptionPageProperties optionPageProperties;
        ClientTestRunner clientTestRunner;
        NewProcessTestRunner newProcessTestRunner;
        NetCoreTestRunner netCoreTestRunner;

        public RunTestsTestRunner() : this(false) {
        }

        public RunTestsTestRunner(bool debug) {
            this.debug = debug;
            optionPageProperties = new OptionPageProperties(
                "Software\\TortaTec\\AlneRio.NET\\Options"
                );
        }

        public object Create(object parent, object configContext, XmlNode section) {

            clientTestRunner = (ClientTestRunner)(new ClientTestRunner(debug))
                .Create(parent, configContext, section);

            newProcessTestRunner = (NewProcessTestRunner)(new NewProcessTestRunner())
                .Create(parent, configContext, section);

            netCoreTestRunner = (NetCoreTestRunner)(new NetCoreTestRunner(debug))
                .Create(parent, configContext, section);

            return this;
        }

        /// <summary>
        /// Container comes from the site, so the base site is set before the inner runners are
        /// added and cleared only after they are removed.
        /// </summary>
        public override System.ComponentModel.ISite Site { 
            get => base.Site;
            set { 
                if (value != null) {
                    base.Site = value;
                    Container.Add(clientTestRunner);
                    Container.Add(newProcessTestRunner);
                    Container.Add(netCoreTestRunner);
                } else {
                    Container.Remove(clientTestRunner);
                    Container.Remove(newProcessTestRunner);
                    Container.Remove(netCoreTestRunner);
                    base.Site = value;
                }
            }
        }

        public TestRunResult Run(
            ITestListener testListener,
            ITraceListener traceListener,
            string assemblyPath,
            string testPath) {

            // A null project passes through; any other non-Project value throws
            // InvalidCastException.
            var project = (Project)CurrentProject;

            activeTestRunner = getActiveTestRunner(project, assemblyPath);

            if (activeTestRunner is IProjectTestRunner projectTestRunner) {
                projectTestRunner.CurrentProject = project;
            }

            return activeTestRunner.Run(
                testListener, traceListener, assemblyPath, testPath
                );
        }

        ITestRunner getActiveTestRunner(Project project, string assemblyPath) {
            // The .NET Core check wins: with debug true, a .NET Core assembly still goes to the
            // .NET Core runner. The options are read on every run, so a changed option applies to
            // the next run.
            if (XProjUtilities.IsNetCoreAssembly(assemblyPath)) {
                return netCoreTestRunner;
            }
            else if (optionPageProperties.CacheProcess || debug) {
                return clientTestRunner;
            }
            else {
                return newProcessTestRunner;
            }
        }

        public void Abort() {
            if (activeTestRunner != null) {
                activeTestRunner.Abort();
                activeTestRunner = null;
            }
        }

        #region IProjectTestRunner Members

        public object CurrentProject { private get; set; }

        #endregion
    }
}
