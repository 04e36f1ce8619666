using System.Reflection;

namespace AlneRio.Framework
{
	/// <summary>
	/// Runs the tests in an assembly, a namespace or a member.
	/// </summary>
	public interface ITestRunner
	{
		/// <summary>
		/// Each method returns how the run ended; NoTests means nothing matched the target.
		/// </summary>
		TestRunState RunAssembly(ITestListener testListener, Assembly assembly);
		TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns);
		TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member);
	}

	public enum TestRunState
	{
		/// <summary>
		/// The order of these values sets their numbers, so add new ones at the end.
		/// </summary>
		Success,	
		Failure,
		Error,
		NoTests
	}
}
