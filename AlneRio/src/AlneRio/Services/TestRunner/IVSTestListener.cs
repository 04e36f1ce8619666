/*
 * Declares two event delegate types and a listener interface with one handler per test-run event:
 * run start and finish, suite start and finish, each finished test, abort, unhandled exception and
 * output text.
 */
using System;

namespace AlneRio.Services.TestRunner
{
	public delegate void TestEventHandler(object source, TestEventArgs args);
	public delegate void OutputStringEventHandler(object source, OutputStringEventArgs args);

	public interface IVSTestListener
	{
		void RunStarted(object sender, EventArgs e);
		void RunFinished(object sender, EventArgs e);
		void TestFinished(object sender, TestEventArgs e);
		void SuiteStarted(object sender, SuiteEventArgs e);
		void SuiteFinished(object sender, EventArgs e);
		void Aborted(object sender, EventArgs e);
		void Exception(object sender, UnhandledExceptionEventArgs e);
		void OutputString(object sender, OutputStringEventArgs e);
	}
}
