/*
 * A custom runner, registered by the assembly-level attribute, that executes nothing: each entry
 * point reports one synthetic result through the listener, with assembly and member runs passing
 * and namespace runs always failing.
 */
using System.Reflection;
using AlneRio.Framework;

[assembly: CustomTestRunner(typeof(CustomSample.SampleRunner))]

namespace CustomSample
{
	/// <summary>
	/// Reports one result for whatever it is given to run.
	/// </summary>
	class SampleRunner : ITestRunner
	{
		/// <summary>
		/// Writes the name as info and an output line, then finishes a single test; a message is
		/// set only for Failed, and the returned run state follows the same state.
		/// </summary>
		static TestRunState report(ITestListener testListener, string name, TestState state)
		{
			testListener.WriteLine(name, Category.Info);
			testListener.WriteLine("output of " + name, Category.Output);
			testListener.TestFinished(new TestResult { Name = name, State = state, Message = state == TestState.Failed ? name + " failed" : null, TotalTests = 1 });
			return state == TestState.Failed ? TestRunState.Failure : TestRunState.Success;
		}

		public TestRunState RunAssembly(ITestListener testListener, Assembly assembly) =>
			report(testListener, "assembly " + assembly.GetName().Name, TestState.Passed);

		public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns) =>
			report(testListener, "namespace " + ns, TestState.Failed);

		public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member) =>
			report(testListener, "member " + member.Name, TestState.Passed);
	}
}
