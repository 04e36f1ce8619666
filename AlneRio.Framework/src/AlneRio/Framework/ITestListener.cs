namespace AlneRio.Framework
{
	/// <summary>
	/// Interface that must be implemented by any object
	/// that wishes to receive feedback from an ITestRunner.
	/// </summary>
	public interface ITestListener{
		/// <summary>
		/// Called whenever the test runner wishes to send a message.
		/// </summary>
		/// <param name="text">Text to display</param>
		/// <param name="category">Category of message</param>
		void WriteLine(string text, Category category);
		/// <summary>
		/// Called when a method or an entire fixture has been run.
		/// </summary>
		/// <param name="summary">Test result</param>
		void TestFinished(TestResult summary);
		/// <summary>
		/// Called with the URL of the results file.
		/// </summary>
		/// <param name="resultsUrl">Results URL</param>
		void TestResultsUrl(string resultsUrl);
	}
}
