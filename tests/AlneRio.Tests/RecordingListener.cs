/*
 * Collects a runner's reports in memory: each written line becomes "Category: text" in Lines, each
 * finished result is appended to Results, and results URLs are dropped.
 */
using System.Collections.Generic;
using AlneRio.Framework;

namespace AlneRio.Tests
{
	/// <summary>
	/// Keeps what a runner reports.
	/// </summary>
	class RecordingListener : ITestListener
	{
		public readonly List<string> Lines = new List<string>();
		public readonly List<TestResult> Results = new List<TestResult>();

		public void WriteLine(string text, Category category) { Lines.Add(category + ": " + text); }
		public void TestFinished(TestResult summary) { Results.Add(summary); }
		public void TestResultsUrl(string resultsUrl) { }
	}
}
