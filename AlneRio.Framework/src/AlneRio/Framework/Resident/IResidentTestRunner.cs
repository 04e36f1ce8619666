namespace AlneRio.Framework.Resident
{
	/// <summary>
	/// <para>
	/// Interface that must be implemented by resident test runners.
	/// All the public methods of IResidentTestRunner can be called
	/// from a thread in the test runner's AppDomain.
	/// </para>
	///
	/// <para>
	/// To specify that a custom resident test runner is to be used for a
	/// specific assembly, you should apply the CustomTestRunnerAttribute
	/// to the test assembly.
	/// </para>
	/// </summary>
	public interface IResidentTestRunner{
		/// <summary>
		/// Runs either a full assembly or a fixture or a method.
		/// </summary>
		/// <param name="testListener">Interested party who is informed about what's going on</param>
		/// <param name="assemblyFile">The assembly to test</param>
		/// <param name="cref">C# Documentation Comment syntax to specify what is to be run</param>
		/// <returns>The outcome of the test</returns>
		TestRunState Run(ITestListener testListener, string assemblyFile, string cref);
		/// <summary>
		/// Tries to abort any tests executing on other threads.
		/// </summary>
		void Abort();
	}
}
