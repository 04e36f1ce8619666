namespace AlneRio.Framework
{
	/// <summary>
	/// Summarises the outcome of a test run.
	/// </summary>
	[System.Serializable]
	public enum TestRunState{
		/// <summary>Test run completed successfully</summary>
		Success,
		/// <summary>One or more of the test methods failed</summary>
		Failure,
		/// <summary>The test could not be completed owing to an exception</summary>
		Error,
		/// <summary>The requested member of the assembly contained no tests</summary>
		NoTests
	}
}
