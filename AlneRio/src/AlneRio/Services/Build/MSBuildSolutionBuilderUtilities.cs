/*
 * Builds an ISolutionBuilder through reflection. The factory type is loaded by assembly-qualified
 * name only when Create runs, and its static Create(DTE, OutputWindowPane, TaskItems) is invoked.
 * A type that cannot be found throws rather than returning null.
 */
using System;
using System.Reflection;
using EnvDTE;

namespace AlneRio.Services.Build {

	public class MSBuildSolutionBuilderUtilities {

		public static ISolutionBuilder Create(DTE dte, OutputWindowPane outputWindowPane, TaskItems taskItems) {

            Type msBuildSolutionBuilderFactoryType = Type.GetType("AlneRio.Services.Build.MSBuildSolutionBuilderFactory, AlneRio.Services.2.0", true);
			// The parameter types must match the factory's Create signature exactly, or GetMethod
			// returns null and the Invoke below fails.
			MethodInfo createMethod = msBuildSolutionBuilderFactoryType.GetMethod("Create", new Type[] { typeof(DTE), typeof(OutputWindowPane), typeof(TaskItems) });

            ISolutionBuilder solutionBuilder = (ISolutionBuilder)createMethod.Invoke(null, new object[] { dte, outputWindowPane, taskItems });

            return solutionBuilder;
        }
	}
}
