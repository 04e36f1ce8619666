/*
 * Forwards assembly, namespace and member runs to a test runner type named by the assembly's
 * CustomTestRunnerAttribute. Each call looks up the attribute again and creates a new runner
 * instance. An assembly without the attribute yields NoTests and writes nothing to the listener.
 */
using System;
using System.Reflection;

using AlneRio.Framework;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// Defer to a custom test framework defined in an assembly that is a test project.
	/// </summary>
	public class CustomTestRunner : ITestRunner
	{
		public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
		{
			var testRunner = findTestRunner(assembly);
			if (testRunner == null)
			{
				return TestRunState.NoTests;
			}
			return testRunner.RunAssembly(testListener, assembly);
		}

		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
		{
			var testRunner = findTestRunner(assembly);
			if (testRunner == null)
			{
				return TestRunState.NoTests;
			}
			return testRunner.RunNamespace(testListener, assembly, ns);
		}

		public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			var testRunner = findTestRunner(assembly);
			if (testRunner == null)
			{
				return TestRunState.NoTests;
			}
			return testRunner.RunMember(testListener, assembly, member);
		}

		private static ITestRunner findTestRunner(Assembly assembly)
		{
			Type testRunnerType = findTestRunnerType(assembly);
			if (testRunnerType == null)
			{
				return null;
			}

			// Passing true allows a non-public parameterless constructor to be used; the type must
			// implement ITestRunner, or the cast throws.
			return (ITestRunner)Activator.CreateInstance(testRunnerType, true);
		}

		private static Type findTestRunnerType(Assembly assembly)
		{
			object[] attrs =
				assembly.GetCustomAttributes(typeof(CustomTestRunnerAttribute), false);

			if (attrs.Length == 0)
			{
				return null;
			}
			// When there are several attributes, only the first one returned is used; a null
			// TestRunnerType also ends in NoTests.
			CustomTestRunnerAttribute attribute = (CustomTestRunnerAttribute)attrs[0];
			return attribute.TestRunnerType;
		}
	}
}
