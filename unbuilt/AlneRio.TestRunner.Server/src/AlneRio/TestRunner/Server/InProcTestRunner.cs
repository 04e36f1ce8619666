using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using GhostAssemblies;
using TortaTec.Xml.Documentation;
using Microsoft.VisualStudio.Shell;
using AlneRio.AdHoc.TestRunner;
using AlneRio.TestRunner.Framework;
using Microsoft.VisualStudio.ComponentModelHost;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Threading;

namespace AlneRio.TestRunner.Server
{
    public sealed partial class InProcTestRunner : IComponent, ITestRunner
    {
        private JoinableTaskFactory JoinableTaskFactory { get; }
        public ISite Site { get; set; }
        public event EventHandler Disposed;

        public class Ghost : GhostTestRunnerBase<InProcTestRunner>
        {
            public Ghost()
            {
            }
        }

        public InProcTestRunner()
            : this(ThreadHelper.JoinableTaskContext)
        {
        }

        public InProcTestRunner(JoinableTaskContext joinableTaskContext)
        {
            JoinableTaskFactory = joinableTaskContext.Factory;
        }

        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyFile, string cref)
        {

            using (var loader = new GhostAssemblyLoader(assemblyFile))
            {
                var fileName = Path.GetFileNameWithoutExtension(assemblyFile);
                var assembly = loader.ResolveAssembly(fileName);

                using (new TraceListenerInitializer(traceListener))
                {
                    var adaptorTestListener = new AdaptorTestListener(testListener, traceListener);
                    var startTime = DateTime.Now;
                    var defaults = FindDefaults();
                    var memberTestRunner = new AsyncMemberTestRunner("Ghost", defaults);
                    var testRunState = JoinableTaskFactory.Run(async () =>
                    {
                        if (TryRequiresMainThread(assembly, cref))
                            await JoinableTaskFactory.SwitchToMainThreadAsync();
                        return await memberTestRunner.RunAsync(adaptorTestListener, assembly, cref);
                    });
                    return AdaptorTestRunnerUtilities.ToTestResultSummary(testRunState, adaptorTestListener, startTime);
                }
            }
        }

        private static bool TryRequiresMainThread(Assembly assembly, string cref)
        {
            try
            {
                var member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
                if (member?.GetCustomAttribute<STAThreadAttribute>() != null)
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        private AdHocDefaultsBase FindDefaults()
        {
#if !VisualStudio10
            if (Site != null)
            {
                return FindVisualStudioDefaults();
            }
#endif
            return null;
        }

        public void Abort()
        {
            // not currently possible to cancel these tasks.
        }

        public void Dispose()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}
