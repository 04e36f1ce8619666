// Part of the Visual Studio stand-in: the services that a package built on the managed package
// framework needs from Visual Studio, and loading a package as Visual Studio does.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Answers = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace VisualStudio
{
    /// <summary>
    /// The global service provider, synchronous and asynchronous. Made on the thread that is to be
    /// the UI thread, before any package.
    /// </summary>
    public class VsHost : Microsoft.VisualStudio.OLE.Interop.IServiceProvider, IAsyncServiceProvider2,
        Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider
    {
        public readonly Dictionary<Guid, object> Services = new Dictionary<Guid, object>();
        public readonly JoinableTaskContext JoinableTaskContext;

        public VsHost()
        {
            // The joinable task factory switches to the UI thread through its synchronization context.
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            JoinableTaskContext = new JoinableTaskContext();
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            Services[typeof(SVsTaskSchedulerService).GUID] = new Fake(new Answers {
                ["GetAsyncTaskContext"] = a => JoinableTaskContext,
                ["GetTaskScheduler"] = a => uiScheduler,
                ["CreateTaskCompletionSource"] = a => newTaskCompletionSource(),
            }, typeof(IVsTaskSchedulerService), typeof(IVsTaskSchedulerService2)).Proxy;
            Services[typeof(SVsActivityLog).GUID] = Fake.Of<IVsActivityLog>();
            Services[typeof(SAsyncServiceProvider).GUID] = this;
            ServiceProvider.CreateFromSetSite(this);
        }

        public void Add<TService>(object service) => Services[typeof(TService).GUID] = service;

        /// <summary>
        /// SetSite, then the package's asynchronous initialization on a background thread while
        /// the UI thread runs what it switches to the UI thread.
        /// </summary>
        public void Load(Package package)
        {
            ((IVsPackage)package).SetSite(this);
            JoinableTaskContext.Factory.Run(() => Task.Run(() => ((IAsyncLoadablePackageInitialize)package).Initialize(this, null, null))).Wait();
        }

        /// <summary>
        /// The task completion source, its task and its joinable task in one: waiting joins.
        /// </summary>
        static object newTaskCompletionSource()
        {
            object self = null;
            JoinableTask joinableTask = null;
            self = new Fake(new Answers {
                ["get_Task"] = a => self,
                ["AssociateJoinableTask"] = a => joinableTask = (JoinableTask)a[0],
                ["Wait"] = a => { joinableTask.Join(); return null; },
            }, typeof(IVsTaskCompletionSource), typeof(IVsTask), typeof(IVsTaskJoinableTask), typeof(IVsTaskEvents)).Proxy;
            return self;
        }

        int Microsoft.VisualStudio.OLE.Interop.IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = Services.TryGetValue(guidService, out var service) ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return ppvObject == IntPtr.Zero ? unchecked((int)0x80004002) : 0;
        }

        IVsTask Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider.QueryServiceAsync(ref Guid guidService) => throw new NotSupportedException();
        public Task<object> GetServiceAsync(Type serviceType, bool swallowExceptions) => Task.FromResult(Services.TryGetValue(serviceType.GUID, out var service) ? service : null);
        public Task<object> GetServiceAsync(Type serviceType) => GetServiceAsync(serviceType, true);
    }
}
