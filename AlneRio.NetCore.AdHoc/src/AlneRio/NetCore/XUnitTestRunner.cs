/*
 * Adapts a loaded xunit runner assembly to ITestRunner by building a command line and invoking
 * that assembly's entry point in this process. The Run methods only choose filter arguments: none
 * for the whole assembly, "-namespace", one "-class" pair per type for a class, or "-method" for a
 * method. Other member kinds produce a warning and NoTests.
 */
using System.Collections.Generic;
using System.Reflection;
using AlneRio.Framework;

namespace AlneRio.NetCore
{
	internal class XUnitTestRunner : ITestRunner
	{
		private Assembly testRunnerAssembly;

		public XUnitTestRunner(Assembly testRunnerAssembly)
		{
			this.testRunnerAssembly = testRunnerAssembly;
		}

        public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
		{
			return run(testListener, assembly, new string[] { });
		}

		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
		{
			return run(testListener, assembly, new string[] { "-namespace", ns });
		}

        public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			if (member is TypeInfo)
			{
				var typeInfo = (TypeInfo)member;
				var types = TestRunnerUtilities.IncludeNestedTypes(typeInfo);
				var args = new List<string>();
				// Each type gets its own "-class" flag and name pair.
				foreach (var type in types)
				{
					args.Add("-class");
					args.Add(type.FullName);
				}
				return run(testListener, assembly, args.ToArray());
			}
			else if (member is MethodInfo)
			{
				var methodInfo = (MethodInfo)member;
				// For example, method Foo declared in N.C gives "-method N.C.Foo".
				var name = methodInfo.DeclaringType.FullName + "." + methodInfo.Name;
				return run(testListener, assembly, new string[] { "-method", name });
			}
			else
			{
			    testListener.WriteLine("Unsupported target type: " + member.GetType().Name, Category.Warning);
			    return TestRunState.NoTests;
			}
		}

		private TestRunState run(ITestListener testListener, Assembly assembly, string[] args)
		{
			var argList = new List<string>();
			// The target assembly's path comes first, followed by the fixed flags, and then the
			// filter arguments.
			argList.Add(assembly.Location);
			argList.Add("-designtime");
			argList.Add("-json");
			argList.AddRange(args);

			var list = "";
			foreach (var arg in argList)
			{
				list += arg + " ";
			}

			object[] runArgs = new object[] { argList.ToArray() };

			// Runs the runner's entry point in this process; a nonzero exit code means failure.
			var exitCode = testRunnerAssembly.EntryPoint.Invoke(null, runArgs);

			// Only a nonzero int result counts as failure, so a null or non-int return from the
			// entry point is reported as Success.
			return exitCode is int && (int)exitCode != 0 ? TestRunState.Failure : TestRunState.Success;
		}
	}
}
