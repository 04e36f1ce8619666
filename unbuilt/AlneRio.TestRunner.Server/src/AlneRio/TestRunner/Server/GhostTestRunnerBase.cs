/*
 * Runs tests by delegating to an instance of T created from whichever assembly the ghost loader
 * currently resolves for T's assembly name. Each Run resolves that assembly again and reuses the
 * cached runner if it came from the same assembly. Otherwise the old runner is removed from the
 * container and disposed, and a fresh instance replaces it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using GhostAssemblies;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner.Server
{
    /// <summary>
    /// Runs tests with a <typeparamref name="T"/> test runner that is loaded through a ghost assembly loader.
    /// </summary>
	public class GhostTestRunnerBase<T> : Component, ITestRunner where T : ITestRunner
	{
		private IGhostAssemblyLoader loader;

		private ITestRunner testRunner;

		public GhostTestRunnerBase() : this(Environment.GetEnvironmentVariable("GhostAssemblyPaths")) { }
		/// <summary>
		/// The parameterless constructor reads the paths from the GhostAssemblyPaths environment
		/// variable; when the variable is unset, null is passed on.
		/// </summary>
		public GhostTestRunnerBase(string ghostAssemblyPaths) : this(new DefaultGhostAssemblyLoader(ghostAssemblyPaths)) { }
		public GhostTestRunnerBase(IGhostAssemblyLoader loader)
		{
			this.loader = loader;
		}

        public void Abort()
        {
            testRunner?.Abort();
        }

        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			var testRunner = GetTestRunner();
			return testRunner.Run(testListener, traceListener, assemblyPath, testPath);
		}

		private ITestRunner GetTestRunner()
		{
			var name = typeof(T).Assembly.GetName().Name;
			var assembly = loader.ResolveAssembly(name);

			if (testRunner != null)
			{
				var currentAssembly = testRunner.GetType().Assembly;

				// Note: assembly binding is cached by .NET, so using reference equality
				// is correct here ...
				if (assembly == currentAssembly)
				{
					return testRunner;
				}

				var component = testRunner as IComponent;
				if (component != null)
					Container.Remove(component);
				(testRunner as IDisposable)?.Dispose();
			}
			testRunner = createTestRunner(assembly);

			// Add any supported services to the container.
			var component_ = testRunner as IComponent;
			if (component_ != null)
				Container.Add(component_);

            return testRunner;
		}

		private ITestRunner createTestRunner(Assembly assembly)
		{
			// The type is looked up by T's full name inside the resolved assembly, so it can be a
			// different Type object from typeof(T). If the type is missing, GetType returns null
			// and CreateInstance throws.
			return (ITestRunner)Activator.CreateInstance(assembly.GetType(typeof(T).FullName));
		}

        private class DefaultGhostAssemblyLoader : IGhostAssemblyLoader
        {
            private GhostAssemblyLoader loader;

            internal DefaultGhostAssemblyLoader(string ghostAssemblyPaths)
            {
                loader = new GhostAssemblyLoader(ghostAssemblyPaths);
            }

            public Assembly ResolveAssembly(string assemblyName)
            {
                return loader.ResolveAssembly(assemblyName);
            }
        }
    }
}
