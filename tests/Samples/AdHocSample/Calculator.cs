/*
 * Sample members with distinct outcomes: fixed values, a synchronous throw, two tasks that fault
 * after a short delay, an endless loop, and readers of the process and environment.
 */
using System;
using System.Threading.Tasks;

namespace AdHocSample
{
	public class Calculator
	{
		public static int Add() { return 1 + 2; }

		public void Fail() { throw new InvalidOperationException("boom"); }

		public string Name { get { return "calc"; } }

		/// <summary>
		/// COR_ENABLE_PROFILING, under every spelling (Windows does not tell them apart).
		/// </summary>
		public static string Profiling()
		{
			var values = new System.Collections.Generic.List<string>();
			// Names are matched ignoring case, so each spelling present adds its value; sorting
			// makes the joined text independent of enumeration order, e.g. values "1" then "0"
			// give "0,1", and no match gives an empty string.
			foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
				if (string.Equals((string)variable.Key, "COR_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase)) values.Add((string)variable.Value);
			values.Sort();
			return string.Join(",", values);
		}

		public static int ProcessId() { return System.Diagnostics.Process.GetCurrentProcess().Id; }

		public static void Loop() { while (true) System.Threading.Thread.Sleep(10); }

		/// <summary>
		/// Being async, the exception is stored in the returned task instead of escaping the call.
		/// </summary>
		public async Task FailLater()
		{
			await Task.Delay(10);
			throw new InvalidOperationException("late boom");
		}

		public Task FailLaterInAPlainTask()
		{
			// The exception faults the returned task on another thread; the caller only sees it on
			// awaiting or waiting.
			return Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(10); throw new InvalidOperationException("late boom"); });
		}
	}
}
