using System;
using System.Reflection;

namespace AlneRio.Framework
{
	/// <summary>
	/// Represents the result of running a test.
	/// </summary>
	[Serializable()]
	public class TestResult{
		/// <summary>
		/// Name of the method/fixture.
		/// </summary>
		public string Name;
		/// <summary>
		/// Reference to the fixture Type.
		/// </summary>
		public Type FixtureType;
		/// <summary>
		/// Reference to the method or null if this
		/// result is for a fixture.
		/// </summary>
		public MemberInfo Method;
		/// <summary>
		/// If the test was aborted due to an exception it will be 
		/// stored here.
		/// </summary>
		public string Message;
		/// <summary>
		/// Stack trace of the exception described in 
		/// the Message field.
		/// </summary>
		public string StackTrace;
		/// <summary>
		/// Whether the test passed, failed or was ignored.
		/// </summary>
		public TestState State;
		/// <summary>
		/// Time taken by the test.
		/// </summary>
		public TimeSpan TimeSpan;
		/// <summary>
		/// Number of tests represented by this TestResult.
		/// </summary>
		public int TotalTests;
		/// <summary>
		/// Name of the test runner that generated this
		/// result.
		/// </summary>
		public string TestRunnerName;
	}	
}
