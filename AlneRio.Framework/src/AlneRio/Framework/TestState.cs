namespace AlneRio.Framework
{
	/// <summary>
	/// What was the outcome of this specific test method?
	/// </summary>
	[System.Serializable]
	public enum TestState{
		/// <summary>Test passed</summary>
		Passed,
		/// <summary>Test failed</summary>
		Failed,
		/// <summary>Test was ignored</summary>
		Ignored
	}
}
