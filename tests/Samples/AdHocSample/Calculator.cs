using System;
using System.Threading.Tasks;

namespace AdHocSample
{
	public class Calculator
	{
		public static int Add() { return 1 + 2; }

		public void Fail() { throw new InvalidOperationException("boom"); }

		public string Name { get { return "calc"; } }

		public static int ProcessId() { return System.Diagnostics.Process.GetCurrentProcess().Id; }

		public static void Loop() { while (true) System.Threading.Thread.Sleep(10); }

		public async Task FailLater()
		{
			await Task.Delay(10);
			throw new InvalidOperationException("late boom");
		}
	}
}
