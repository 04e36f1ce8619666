/*
 * Names the three target contexts a test run can use; Default is the zero value.
 */
namespace AlneRio.Services.TestRunner
{
	public enum TestRunnerTargetContext
	{
		Default,
		RunLastTargets,
		RunSolutionTargets,
	}
}
