/*
 * Contract for resolving an assembly from its name string.
 */
using System.Reflection;

namespace AlneRio.TestRunner.Server
{
    public interface IGhostAssemblyLoader
    {
        Assembly ResolveAssembly(string assemblyName);
    }
}
