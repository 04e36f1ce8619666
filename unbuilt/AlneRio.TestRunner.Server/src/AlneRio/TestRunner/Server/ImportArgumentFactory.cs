/*
 * Supplies MEF-composed objects for ad-hoc tests: a target instance for a class marked [Export],
 * and an argument for each method parameter. TryGetTargetObject builds a new CompositionContainer
 * over the target assembly's types, backed by the given export provider, and makes it the
 * composition service used from then on. CreateArgument reads the parameter's ImportMany or Import
 * attribute, or neither. It then calls the matching generic Create method through reflection,
 * which fills a small part object via SatisfyImportsOnce and returns its Value.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;
using System;
using System.Linq;

namespace AlneRio.TestRunner.Server
{
    public class ImportArgumentFactory
    {
        /// <summary>
        /// This is not readonly because TryGetTargetObject replaces it with its own container, so
        /// arguments created afterwards also resolve against the target assembly's types.
        /// </summary>
        private ICompositionService compositionService;
        private readonly ExportProvider exportProvider;

        public ImportArgumentFactory(ICompositionService compositionService, ExportProvider exportProvider)
        {
            this.compositionService = compositionService;
            this.exportProvider = exportProvider;
        }

        public object TryGetTargetObject(Type targetType)
        {
            var ea = targetType.GetCustomAttribute<ExportAttribute>();
            if (ea == null)
            {
                return null;
            }

            // A contract type given on [Export] takes precedence over the class itself, and its
            // full name is the contract name used for the lookup.
            var contractType = ea.ContractType ?? targetType;

            var exportsCatalog = GetTypeCatalog(targetType.Assembly);

            var container = new CompositionContainer(exportsCatalog, exportProvider);
            // Registering the container as ICompositionService lets the composed target import the
            // container itself.
            container.ComposeExportedValue<ICompositionService>(container);
            compositionService = container;
            return container.GetExportedValue<object>(contractType.FullName);
        }

        public object CreateArgument(ParameterInfo parameter)
        {
            var importType = parameter.ParameterType;

            var importManyAttribute = parameter.GetCustomAttribute<ImportManyAttribute>();
            if (importManyAttribute != null)
            {
                var contractName = importManyAttribute.ContractName;
                var contractType = importManyAttribute.ContractType;
                return CreateArgument("CreateImportManyArgument", importType, contractName, contractType);
            }

            var importAttribute = parameter.GetCustomAttribute<ImportAttribute>();
            if (importAttribute != null)
            {
                var contractName = importAttribute.ContractName;
                var contractType = importAttribute.ContractType;
                return CreateArgument("CreateImportArgument", importType, contractName, contractType);
            }

            // A parameter with neither attribute is imported by its type with AllowDefault, so a
            // missing export yields the type's default value instead of an error.
            return CreateArgument("CreateImportArgumentAllowDefault", importType);
        }

        private static TypeCatalog GetTypeCatalog(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                Console.WriteLine(rtle);

                foreach (var loaderException in rtle.LoaderExceptions)
                {
                    Console.WriteLine(loaderException);
                }

                // On a partial load failure, the types that did load are still catalogued; the
                // loader errors only go to the console.
                types = rtle.Types.Where(t => t != null).ToArray();
            }
            return new TypeCatalog(types);
        }

        private object CreateArgument(string methodName, Type parameterType, params object[] args)
        {
            var genericMethod = GetType()
                .GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance)
                .MakeGenericMethod(parameterType);
            try
            {
                return genericMethod.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                // This rethrows the Create method's own exception instead of the reflection
                // wrapper, which restarts that exception's stack trace.
                throw e.InnerException;
            }
        }

        public object CreateImportArgumentAllowDefault<T>()
        {
            var x = new PartWithImportAllowDefault<T>();
            compositionService.SatisfyImportsOnce(x);
            return x.Value;
        }

        public object CreateImportArgument<T>(string contractName = null, Type contractType = null)
        {
            var x = new PartWithCustomImport<T>(contractName, contractType);
            compositionService.SatisfyImportsOnce(x);
            return x.Value;
        }

        public T CreateImportManyArgument<T>(string contractName = null, Type contractType = null)
        {
            var x = new PartWithCustomImportMany<T>(contractName, contractType);
            compositionService.SatisfyImportsOnce(x);
            return x.Value;
        }

        public class PartWithImportAllowDefault<T>
        {
            [Import(AllowDefault = true)]
            public T Value { get; set; }
        }

        public class PartWithCustomImport<T>
        {
            public PartWithCustomImport(string contractName, Type contractType)
            {
                // Attribute arguments must be constants, so the contract is passed through static
                // properties that CustomImportAttribute's constructor reads when the attribute is
                // read during composition. These properties must be set right before composing,
                // and they are shared across all threads.
                CustomImportAttribute.StaticContractName = contractName;
                CustomImportAttribute.StaticContractType = contractType;
            }

            [CustomImport]
            public T Value { get; set; }
        }

        public class PartWithCustomImportMany<T>
        {
            public PartWithCustomImportMany(string contractName, Type contractType)
            {
                CustomImportManyAttribute.StaticContractName = contractName;
                CustomImportManyAttribute.StaticContractType = contractType;
            }

            [CustomImportMany]
            public T Value { get; set; }
        }

        private class CustomImportAttribute : ImportAttribute
        {
            internal static string StaticContractName { get; set; }
            internal static Type StaticContractType { get; set; }

            public CustomImportAttribute() : base(StaticContractName, StaticContractType)
            {
            }
        }

        private class CustomImportManyAttribute : ImportManyAttribute
        {
            internal static string StaticContractName { get; set; }
            internal static Type StaticContractType { get; set; }

            public CustomImportManyAttribute() : base(StaticContractName, StaticContractType)
            {
            }
        }
    }
}
