/*
 * Runs tests by invoking, in-process, the entry point of a separately loaded NUnit runner
 * assembly, passing it a command line built from the target. Assembly targets pass no filter and
 * namespace targets pass one -test filter. Member targets pass one filter per type, or a single
 * method name. The entry point's integer return value decides Success or Failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AlneRio.Framework;

namespace AlneRio.NetCore
{
    class NUnitTestRunner : ITestRunner
    {
        private Assembly testRunnerAssembly;

        public NUnitTestRunner(Assembly testRunnerAssembly)
        {
            this.testRunnerAssembly = testRunnerAssembly;
        }

        public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
        {
            return run(testListener, assembly, new string[0]);
        }

        public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
        {
            return run(testListener, assembly, new String[] { "-test", ns });
        }

        public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
        {
            // For Ns.Outer with a nested Inner, the arguments are -test Ns.Outer -test
            // Ns.Outer+Inner, since FullName keeps '+' for nested types.
            if (member is TypeInfo)
            {
                // NUnit requires that all nested types are included.
                var type = (TypeInfo)member;
                var childTypes = TestRunnerUtilities.IncludeNestedTypes(type);
                var types = new List<string>();
                foreach (var childType in childTypes)
                {
                    types.Add("-test");
                    types.Add(childType.FullName);
                }

                return run(testListener, assembly, types.ToArray());
            }

            var testName = toTestName(member);
            return run(testListener, assembly, new String[] { "-test", testName });
        }
            
        private TestRunState run(ITestListener testListener, Assembly assembly, string[] args)
        {
            var allArgs = new List<string>();
            allArgs.Add(assembly.Location);
            allArgs.Add("-designtime");
            allArgs.Add("--labels=Off");
            allArgs.AddRange(args);
            // The string array is wrapped as the entry point's single argument; without the
            // wrapper, Invoke would spread its strings as separate parameters.
            var argsArray = new object[] { allArgs.ToArray() };
            // A nonzero exit status of the runner means failure; results reach the IDE through
            // the runner's output.
            var exitCode = testRunnerAssembly.EntryPoint.Invoke(null, argsArray);
            // An entry point returning void yields null, which counts as success; only an int
            // result is ever inspected.
            return exitCode is int && (int)exitCode != 0 ? TestRunState.Failure : TestRunState.Success;
        }

        private static string toTestName(MemberInfo member)
        {
            if (member is TypeInfo)
            {
                var type = (TypeInfo)member;
                return type.FullName;
            }

            // Gives Ns.C.Method; a nested declaring type keeps its '+' separator, as in
            // Ns.Outer+Inner.Method.
            return member.DeclaringType.FullName + "." + member.Name;
        }
    }
}
