using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel.Design;

namespace AlneRio.TestRunner.Server
{
    public class InterfaceTypeServiceProvider : IServiceProvider
    {
        private IServiceProvider sp;
        private Action<string> warningWriter;
        private Assembly targetAssembly;
        private Func<Assembly[]> appDomainAssemblies;

        public InterfaceTypeServiceProvider(IServiceProvider sp, Action<string> warningWriter = null, Assembly targetAssembly = null, Func<Assembly[]> appDomainAssemblies = null)
        {
            this.sp = sp;
            this.warningWriter = warningWriter;
            this.targetAssembly = targetAssembly;
            this.appDomainAssemblies = appDomainAssemblies ?? AppDomain.CurrentDomain.GetAssemblies;
        }

        public object GetService(Type interfaceType)
        {
            // Only interfaces are handled, and a request for IServiceProvider itself returns the
            // wrapped provider instead of querying it.
            if (!interfaceType.IsInterface) return null;
            if (interfaceType == typeof(IServiceProvider)) return sp;

            var serviceTypeFullName = GetServiceTypeFullName(interfaceType);

            // look in the IVsPackage
            var service = FindService(interfaceType, interfaceType);
            if (service != null)
                return service;

            // look in the interface's assembly
            var assembly = interfaceType.Assembly;
            var serviceTypes = FindServiceTypes(new[] { assembly }, serviceTypeFullName);
            service = FindService(serviceTypes, interfaceType);
            if (service != null)
                return service;

            // look in the interface's assembly references
            var interfaceAssemblyReferences = FindServiceTypes(assembly.GetReferencedAssemblies(), interfaceType, serviceTypeFullName);
            service = FindService(interfaceAssemblyReferences, interfaceType);
            if (service != null)
                return service;

            // look in the parameter's type's assembly
            if (targetAssembly != null)
            {
                var parameterTypeAssemblyReferences = FindServiceTypes(new[] { targetAssembly }, serviceTypeFullName);
                service = FindService(parameterTypeAssemblyReferences, interfaceType);
                if (service != null)
                    return service;
            }

            // look in the app domain
            var allAssemblies = FindServiceTypes(appDomainAssemblies(), serviceTypeFullName);
            service = FindService(allAssemblies, interfaceType);
            if (service != null)
                return service;

            warningWriter?.Invoke(CouldntFindServiceWarning(interfaceType));
            return null;
        }

        private static IEnumerable<Type> FindServiceTypes(Assembly[] assemblies, string serviceTypeFullName)
        {
            foreach (var assembly in assemblies)
            {
                var t = assembly.GetType(serviceTypeFullName, false);
                if (t != null)
                    yield return t;
            }
        }

        private static IEnumerable<Type> FindServiceTypes(AssemblyName[] assemblyNames, Type interfaceType, string serviceTypeFullName)
        {
            foreach (var assemblyName in assemblyNames)
            {
                var type = FindServiceType(assemblyName, interfaceType, serviceTypeFullName);
                if (type != null)
                    yield return type;
            }
        }

        private static Type FindServiceType(AssemblyName assemblyName,
            Type interfaceType, string serviceTypeFullName)
        {
            // if there is no reference to the service's assembly, there's no point in keeping looking
            if (TrimVersion(interfaceType.Namespace) != TrimVersion(assemblyName.Name)) return null;

            var assembly = TryAssemblyLoad(assemblyName);
            if (assembly == null) return null;

            return assembly.GetType(serviceTypeFullName, false);
        }

        public static string CouldntFindServiceWarning(Type interfaceType)
        {
            return "Couldn't automatically find service type for interface '"
                   + interfaceType.FullName +
                   "'. Try getting it using 'IServiceProvider' or 'IAsyncServiceProvider'.";
        }

        private static Assembly TryAssemblyLoad(AssemblyName assemblyRef)
        {
            try
            {
                // A failed load is written to the console and treated as no match, so one bad
                // reference does not stop the search.
                return Assembly.Load(assemblyRef);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        private static string GetServiceTypeFullName(Type interfaceType)
        {
            // For example, Microsoft.VisualStudio.Shell.Interop.IVsSolution gives SVsSolution in
            // the same namespace, and a versioned name such as IVsShell2 is trimmed to IVsShell,
            // giving SVsShell.
            var name = BuildTypeFullName(
                interfaceType,
                TrimVersion(interfaceType.Namespace),
                TrimVersion(interfaceType.Name));

            // Some interfaces have different services than they are found in.
            // SDK devs could throw something similar in this list if needed.
            switch (name)
            {
                case "EnvDTE.DTE": return "EnvDTE._DTE";
                case "Microsoft.VisualStudio.Shell.Interop.IVsDebugger": return "Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger";
                case "Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane": return "Microsoft.VisualStudio.Shell.Interop.SVsGeneralOutputWindowPane";
                case "Microsoft.VisualStudio.Shell.IAsyncServiceProvider": return "Microsoft.VisualStudio.Shell.Interop.SAsyncServiceProvider";
            }

            // The switch compares a name built with a trimmed namespace, but this fallback name
            // keeps the interface's own namespace untrimmed.
            var serviceName = TrimVersion(interfaceType.Name);
            if (serviceName.StartsWith("I"))
            {
                serviceName = "S" + serviceName.Substring(1);
            }

            return BuildTypeFullName(interfaceType, null, serviceName);
        }

        private static string BuildTypeFullName(Type type, string newNamespace = null, string newName = null)
        {
            newNamespace = newNamespace ?? type.Namespace;
            newName = newName ?? type.Name;

            // Whatever lies between the namespace and the simple name is kept. For IFoo nested in
            // Outer in namespace N, the full name is N.Outer+IFoo, nested becomes ".Outer+", and
            // the result is N.Outer+SFoo; a non-nested N.IFoo gives just ".".
            var ns = type.Namespace?.Length ?? 0;
            var nested = type.FullName.Substring(ns, type.FullName.Length - ns - type.Name.Length);
            return newNamespace + nested + newName;
        }

        /// <summary>
        /// Removes every trailing dot and digit, so IVsShell2 becomes IVsShell, and a null name
        /// stays null.
        /// </summary>
        private static string TrimVersion(string typeName) => typeName?.TrimEnd(".0123456789".ToCharArray());

        private object FindService(IEnumerable<Type> serviceTypes, Type interfaceType)
        {
            foreach (var serviceType in serviceTypes)
            {
                var service = FindService(serviceType, interfaceType);
                if (service != null)
                    return service;
            }
            return null;
        }

        private object FindService(Type serviceType, Type parameterType)
        {
            var service = sp.GetService(serviceType);

            if (service == null)
                return null;

            // The object must be an instance of the requested interface; otherwise a warning names
            // both types and the search moves on to the next candidate.
            if (service.IsType(parameterType))
                return service;

            warningWriter?.Invoke("Can't cast '" + serviceType.FullName
                + "' service object to '" + parameterType.AssemblyQualifiedName + "'.");
            return null;
        }
    }
}
