/*
 * Resolves each parameter through a new InterfaceTypeServiceProvider over the given provider,
 * which also searches the assembly of the type the method was reflected from and prints warnings
 * to the console. Parameters whose type is not an interface yield null.
 */
using System;
using System.Reflection;

namespace AlneRio.TestRunner.Server
{
    /// <summary>
    /// Creates <see cref="ParameterInfo"/> arguments using <see cref="IServiceProvider"/>.
    /// </summary>
    public class ServiceArgumentFactory
    {
        private IServiceProvider sp;

        public ServiceArgumentFactory(IServiceProvider sp)
        {
            this.sp = sp;
        }

        public object CreateArgument(ParameterInfo parameter)
        {
            var parameterType = parameter.ParameterType;

            Action<string> warningWriter = Console.WriteLine;
            var targetAssembly = parameter.Member.ReflectedType.Assembly;

            var serviceProvider = new InterfaceTypeServiceProvider(sp, warningWriter, targetAssembly);
            return serviceProvider.GetService(parameterType);
        }
    }
}
