/*
 * Runs AdHocTestRunner in this process against AdHocSample.dll and checks the returned run state
 * together with what a RecordingListener collected: results with their state, name, message and
 * stack trace, plus plain lines. Each call to run makes a new runner and listener. Two tests
 * change process-wide state, the Trace listeners and an HKCU registry key, and undo it in a
 * finally block.
 */
using System.Diagnostics;
using System.IO;
using AlneRio.AdHoc.TestRunner;
using AlneRio.Framework;
using Microsoft.Win32;
using Xunit;

namespace AlneRio.Tests
{
	public class AdHocTestRunnerTests
	{
		/// <summary>
		/// The sample assembly is expected to be copied next to the test assembly.
		/// </summary>
		static readonly string sample = Path.Combine(Path.GetDirectoryName(typeof(AdHocTestRunnerTests).Assembly.Location), "AdHocSample.dll");

		static (TestRunState, RecordingListener) run(string cref)
		{
			var listener = new RecordingListener();
			var state = new AdHocTestRunner().Run(listener, sample, cref);
			return (state, listener);
		}

		[Fact]
		public void PassingStaticMethod_ReportsPassedAndTracesReturnValue()
		{
			// Trace.Listeners is shared by the whole process, so the listener is removed in
			// finally, or later tests would keep writing into this writer.
			var trace = new StringWriter();
			var traceListener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(traceListener);
			try
			{
				var (state, listener) = run("M:AdHocSample.Calculator.Add");

				Assert.Equal(TestRunState.Success, state);
				var result = Assert.Single(listener.Results);
				Assert.Equal(TestState.Passed, result.State);
				Assert.Equal("M:AdHocSample.Calculator.Add", result.Name);
				Assert.Equal(1, result.TotalTests);
				// The return value reaches the trace as "_verbose: 3". Flushing first makes sure
				// buffered trace text is in the writer before it is read.
				traceListener.Flush();
				Assert.Contains("_verbose: 3", trace.ToString());
			}
			finally
			{
				Trace.Listeners.Remove(traceListener);
			}
		}

		[Fact]
		public void FailingInstanceMethod_ReportsMessageAndStackTrace()
		{
			var (state, listener) = run("M:AdHocSample.Calculator.Fail");

			Assert.Equal(TestRunState.Failure, state);
			var result = Assert.Single(listener.Results);
			Assert.Equal(TestState.Failed, result.State);
			Assert.Equal("boom", result.Message);
			Assert.Contains("AdHocSample.Calculator.Fail", result.StackTrace);
		}

		[Theory]
		[InlineData("P:AdHocSample.Calculator.Name")]
		[InlineData("T:AdHocSample.Program")]
		public void PropertyGetterAndMain_Run(string cref)
		{
			var (state, listener) = run(cref);

			Assert.Equal(TestRunState.Success, state);
			Assert.Equal(TestState.Passed, Assert.Single(listener.Results).State);
		}

		[Theory]
		[InlineData("M:AdHocSample.Calculator.FailLater")]
		[InlineData("M:AdHocSample.Calculator.FailLaterInAPlainTask")]
		public void AsyncTaskMethod_FailsAfterAwait(string cref)
		{
			// Both rows throw only after an await, one in an async method and one in a plain Task.
			// The test expects the exception's message, so the run state must come from the
			// finished task and not from the call's return.
			var (state, listener) = run(cref);

			Assert.Equal(TestRunState.Failure, state);
			Assert.Equal("late boom", Assert.Single(listener.Results).Message);
		}

		[Theory]
		[InlineData("N:AdHocSample", "Error: You can't execute a namespace as an ad-hoc test.")]
		[InlineData("M:AdHocSample.NoDefaultConstructor.Run", "Error: The containing class must have a default constructor.")]
		public void RefusedTargets_ReportNoTests(string cref, string line)
		{
			var (state, listener) = run(cref);

			// A refused target gives NoTests, no result, and exactly one line holding the error
			// text.
			Assert.Equal(TestRunState.NoTests, state);
			Assert.Empty(listener.Results);
			Assert.Equal(line, Assert.Single(listener.Lines));
		}

		[Fact]
		public void KnownFrameworkMember_IsRefusedWithWarnings()
		{
			// The key is created under HKCU before the run and deleted in finally.
			// DeleteSubKeyTree without a second argument throws when the key is missing, which
			// cannot happen here because it was just created. Each string of the multi-string
			// Warning value comes back as its own "Error: " line, in order.
			const string key = @"SOFTWARE\TortaTec\AlneRio.NET\KnownFrameworks";
			using (var entry = Registry.CurrentUser.CreateSubKey(key + @"\System"))
			{
				entry.SetValue("AssemblyName", "System");
				entry.SetValue("Warning", new[] { "Use the framework's runner.", "Second line." }, RegistryValueKind.MultiString);
			}
			try
			{
				var (state, listener) = run("M:AdHocSample.Known.Marked");

				Assert.Equal(TestRunState.NoTests, state);
				Assert.Empty(listener.Results);
				Assert.Equal(new[] { "Error: Use the framework's runner.", "Error: Second line." }, listener.Lines);
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(key);
			}
		}
	}
}
