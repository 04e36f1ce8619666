namespace AlneRio.Framework
{
	/// <summary>
	/// Category used in a ConsoleEventArgs describing the
	/// purpose of a WriteLine call.
	/// </summary>
	public enum Category{
		/// <summary>Output from calls to Debug.WriteLine.</summary>
		Debug,
		/// <summary>Information to be displayed to the user.</summary>
		Info,
		/// <summary>Warning messages.</summary>
		Warning,
		/// <summary>Errors.</summary>
		Error,
		/// <summary>Output from calls to Console.WriteLine.</summary>
		Output,
		/// <summary>Output from calls to Trace.WriteLine.</summary>
		Trace,
		/// <summary>Messages of the test runner itself.</summary>
		TestRunner,
		/// <summary>Failures of the test runner itself.</summary>
		Failed
	}
}
