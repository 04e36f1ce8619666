using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;
using AlneRio.AdHoc.TestRunner;

#if VisualStudio10
using VsServiceProvider = Microsoft.VisualStudio.Shell.ServiceProvider;
using SComponentModel = Microsoft.VisualStudio.ComponentModelHost.SComponentModel;
#else
using VsServiceProvider = Microsoft.VisualStudio.Shell.Package;
#endif

namespace AlneRio.TestRunner.Server
{
    /// <summary>Creates default parameters for ad-hoc tests using Visual Studio services and composition.</summary>
    /// <remarks>
    /// Only use these defaults when you can guarantee that the VS composition host will be available.  For example, don't use
    /// these defaults when debugging .NET Core xUnit tests in a VSIX in proc.  Otherwise your ad-hoc executable might fail to start.
    /// </remarks>
    public class ServiceAdHocDefaults : AdHocDefaultsBase
    {
        private readonly ImportArgumentFactory importArgumentFactory;
        private readonly ServiceArgumentFactory serviceArgumentFactory;

        public ServiceAdHocDefaults(IServiceProvider serviceProvider)
        {
            var componentModel = (Microsoft.VisualStudio.ComponentModelHost.IComponentModel)
                serviceProvider.GetService(typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel));
            this.importArgumentFactory = new ImportArgumentFactory(componentModel.DefaultCompositionService, componentModel.DefaultExportProvider);
            this.serviceArgumentFactory = new ServiceArgumentFactory(serviceProvider);
        }

        public override object GetTargetObject(Type targetType)
        {
            var obj = importArgumentFactory.TryGetTargetObject(targetType);
            if (obj != null)
                return obj;
            return base.GetTargetObject(targetType);
        }

        public override object TryGetDefaultParameter(ParameterInfo parameterInfo)
        {
            var obj = importArgumentFactory.CreateArgument(parameterInfo);
            if (obj != null)
                return obj;
            obj = serviceArgumentFactory.CreateArgument(parameterInfo);
            if (obj != null)
                return obj;
            return base.TryGetDefaultParameter(parameterInfo);
        }
    }
}
