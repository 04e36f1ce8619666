/*
 * Checks CustomTestRunner against CustomSample, whose assembly attribute names the runner that
 * gets each assembly, namespace and member run. The outcome of each run and the Info lines that
 * reach a RecordingListener are checked. An assembly without the attribute, here the test assembly
 * itself, gives NoTests.
 */
using System.Linq;
using System.Reflection;
using AlneRio.AdHoc.TestRunner;
using AlneRio.Framework;
using Xunit;

namespace AlneRio.Tests
{
	public class CustomTestRunnerTests
	{
		[Fact]
		public void AssemblyAttribute_HandsEachRunToItsRunner()
		{
			var assembly = Assembly.Load("CustomSample");
			var member = assembly.GetType("CustomSample.SampleRunner").GetMethod("RunAssembly");
			var listener = new RecordingListener();
			var runner = new CustomTestRunner();

			Assert.Equal(TestRunState.Success, runner.RunAssembly(listener, assembly));
			Assert.Equal(TestRunState.Failure, runner.RunNamespace(listener, assembly, "CustomSample"));
			Assert.Equal(TestRunState.Success, runner.RunMember(listener, assembly, member));
			// Only Info lines are compared, in the order the three runs made them.
			Assert.Equal(new[] { "Info: assembly CustomSample", "Info: namespace CustomSample", "Info: member RunAssembly" }, listener.Lines.Where(l => l.StartsWith("Info")));
		}

		[Fact]
		public void AssemblyWithoutAttribute_HasNoTests()
		{
			Assert.Equal(TestRunState.NoTests, new CustomTestRunner().RunAssembly(new RecordingListener(), typeof(CustomTestRunnerTests).Assembly));
		}
	}
}
