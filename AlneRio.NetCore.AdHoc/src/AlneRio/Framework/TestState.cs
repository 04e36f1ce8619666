namespace AlneRio.Framework
{
	/// <summary>
	/// Outcome of a single test.
	/// </summary>
	public enum TestState
	{
		/// <summary>
		/// The order of these values sets their numbers, so add new ones at the end.
		/// </summary>
		Passed,
		Failed,
		Ignored,
		NotRun
	}
}
