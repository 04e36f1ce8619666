namespace AlneRio.Framework
{
	/// <summary>
	/// Category of text written to a test listener.
	/// </summary>
	public enum Category
	{
		/// <summary>
		/// Values are explicit so that they stay stable if members are added or reordered.
		/// </summary>
		Debug = 0,
		Info = 1,
		Warning = 2,
		Error = 3,
		Output = 4
	}

	/// <summary>
	/// Receives output and results from a test run.
	/// </summary>
	public interface ITestListener
	{
		/// <summary>
		/// Writes the specified text
		/// </summary>
		/// <param name="text">text to write</param>
		/// <param name="category">text category to write</param>
		void WriteLine(string text, Category category);

		/// <summary>
		/// Indicates that the test has finished its process and provides a summary
		/// of the test run
		/// </summary>
		/// <param name="summary">summary of the test results</param>
		void TestFinished(TestResult summary);

		/// <summary>
		/// Indicates the url of an html file which has test results
		/// </summary>
		/// <param name="resultsUrl">test results url</param>
		void TestResultsUrl(string resultsUrl);
	}
}
