using System.Reflection;
using AlneRio.Framework;

[assembly: CustomTestRunner(typeof(CustomSample.SampleRunner))]

namespace CustomSample
{
	class SampleRunner : ITestRunner
	{
		public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
		{
			testListener.WriteLine("assembly " + assembly.GetName().Name, Category.Info);
			return TestRunState.Success;
		}

		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
		{
			testListener.WriteLine("namespace " + ns, Category.Info);
			return TestRunState.Failure;
		}

		public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
		{
			testListener.WriteLine("member " + member.Name, Category.Info);
			testListener.TestFinished(new TestResult { Name = member.Name, State = TestState.Passed, TotalTests = 1 });
			return TestRunState.Success;
		}
	}
}
