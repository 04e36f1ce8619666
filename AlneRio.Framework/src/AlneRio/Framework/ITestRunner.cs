using System.Reflection;

namespace AlneRio.Framework
{
	/// <summary>
	/// Main test runner interface.
	/// </summary>
	public interface ITestRunner{
		/// <summary>
		/// Called to run all the tests in an assembly.
		/// </summary>
		/// <param name="testListener">Interested party to be informed about what's going on</param>
		/// <param name="assembly">Assembly to test</param>
		/// <returns>Result of the test run</returns>
		TestRunState RunAssembly(ITestListener testListener, Assembly assembly);
		/// <summary>
		/// Called to run all the tests under a namespace.
		/// </summary>
		/// <param name="testListener">Interested party to be informed about what's going on</param>
		/// <param name="assembly">Assembly to test</param>
		/// <param name="ns">Namespace to test</param>
		/// <returns>Result of the test run</returns>
		TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns);
		/// <summary>
		/// Called to run a Fixture or a method.  What exactly is being run
		/// will depend on whether the member parameter is a method or a type.
		/// </summary>
		/// <param name="testListener">Interested party to be informed about what's going on</param>
		/// <param name="assembly">Assembly to test</param>
		/// <param name="member">What to test</param>
		/// <returns>Result of the test run</returns>
		TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member);
	}
}
