/*
 * Runs the add-in's test runners against sample assemblies, sited as the add-in sites them.
 * ServicesContainer supplies the any-CPU, TypeMock and process-manager services by type, and a
 * Fake Project answers the Visual Studio version and target framework. HarnessListener collects
 * the results and lines that the runner process reports back by reference. The tests cover a
 * new-process ad-hoc run, xUnit and NUnit .NET Core samples, a custom runner, reuse and
 * replacement of a cached runner process, and Abort of a looping test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlneRio.Framework;
using AlneRio.Options;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.NewProcess;
using AlneRio.TestRunner.RunTests;
using EnvDTE;
using Xunit;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.Tests
{
	/// <summary>
	/// Stands in for the add-in's listeners; the runner process calls it back by reference.
	/// </summary>
	class HarnessListener : MarshalByRefObject, ITestListener, ITraceListener
	{
		/// <summary>
		/// Adds are locked because the runner's remote callbacks may arrive on more than one
		/// thread.
		/// </summary>
		public readonly List<TestResultSummary> Results = new List<TestResultSummary>();
		public readonly List<string> Lines = new List<string>();

		/// <summary>
		/// A null lease gives the remoted listener an unlimited lifetime, so it doesn't expire
		/// during a long run.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }
		public void TestFinished(TestResultSummary summary) { lock (Results) Results.Add(summary); }
		public void WriteLine(string text, Category category) { lock (Lines) Lines.Add(category + ": " + text); }
	}

	/// <summary>
	/// Answers each component it holds by its type, as the add-in's container does.
	/// </summary>
	class ServicesContainer : Container
	{
		/// <summary>
		/// Kept in the order added; GetService returns the first whose exact type matches and
		/// otherwise asks the base container.
		/// </summary>
		readonly List<IComponent> services = new List<IComponent>();

		public override void Add(IComponent component, string name)
		{
			services.Add(component);
			base.Add(component, name);
		}

		protected override object GetService(Type serviceType)
		{
			return services.FirstOrDefault(component => component.GetType() == serviceType) ?? base.GetService(serviceType);
		}
	}

	/// <summary>
	/// The runners sited as the add-in sites them, with the services they fetch, on a project
	/// that targets .NET Framework 4.8.
	/// </summary>
	[Collection("Options")]
	public class RunnerTests : IDisposable
	{
		static readonly string binDir = Path.GetDirectoryName(typeof(RunnerTests).Assembly.Location);
		static readonly string adHocSample = Path.Combine(binDir, "AdHocSample.dll");
		/// <summary>
		/// Each test gets a new instance and so a fresh container, which Dispose disposes together
		/// with its services.
		/// </summary>
		readonly Container container = new ServicesContainer();
		readonly ProcessManagerService processManagerService = new ProcessManagerService();
		readonly Project project = Fake.Of<Project>();

		public RunnerTests()
		{
			// project.DTE is the same child fake on every call, so the answer set here reaches the
			// runner later; the same holds for Properties.
			Fake.Get(project.DTE).On("get_Version", _ => "17.0");
			var moniker = Fake.Of<Property>();
			Fake.Get(moniker).On("get_Value", _ => ".NETFramework,Version=v4.8");
			// Every Item call returns the moniker property, whatever key it is given.
			Fake.Get(project.Properties).On("Item", _ => moniker);
			container.Add(new AnyCpuService());
			container.Add(new TypeMockService());
			container.Add(processManagerService);
		}

		public void Dispose()
		{
			container.Dispose();
		}

		/// <summary>
		/// The runner is added to the container first, which sites it, and the project is set after
		/// that.
		/// </summary>
		T site<T>(T testRunner) where T : IComponent, IProjectTestRunner
		{
			container.Add(testRunner);
			testRunner.CurrentProject = project;
			return testRunner;
		}

		/// <summary>
		/// The one listener serves as both the test listener and the trace listener.
		/// </summary>
		static (TestRunResult, HarnessListener) run(AlneRio.TestRunner.Framework.ITestRunner testRunner, string assemblyPath, string testPath)
		{
			var listener = new HarnessListener();
			var result = testRunner.Run(listener, listener, assemblyPath, testPath);
			return (result, listener);
		}

		[Fact]
		public void RunTests_InANewProcess_ReportsAdHocResultsAndReturnValues()
		{
			var options = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
			// Turns off the cached process in the HKCU options; the finally block deletes the
			// options key.
			options.CacheProcess = false;
			try
			{
				// An empty testRunner element is enough configuration to create the runner.
				var runTests = (RunTestsTestRunner)new RunTestsTestRunner().Create(null, null, new System.Xml.XmlDocument().CreateElement("testRunner"));
				site(runTests);

				// Each run gets a new listener, so Single applies to that run alone.
				var (result, listener) = run(runTests, adHocSample, "M:AdHocSample.Calculator.Add");
				var passed = Assert.Single(listener.Results);
				Assert.True(passed.IsSuccess);
				Assert.Equal("M:AdHocSample.Calculator.Add", passed.Name);
				// The ad-hoc method's return value is reported as an Output line.
				Assert.Contains("Output: 3", listener.Lines);

				(result, listener) = run(runTests, adHocSample, "M:AdHocSample.Calculator.Fail");
				var failed = Assert.Single(listener.Results);
				Assert.True(failed.IsFailure);
				Assert.Equal("boom", failed.Message);
				Assert.Contains("at AdHocSample.Calculator.Fail", failed.StackTrace);
			}
			finally
			{
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(OptionPageProperties.OptionsRegistryRoot, false);
			}
		}

		static string netCoreSample(string name)
		{
			// Four folders up to Samples, e.g. XunitSample gives
			// Samples/XunitSample/bin/Debug/net10.0/XunitSample.dll.
			return Path.GetFullPath(Path.Combine(binDir, "..", "..", "..", "..", "Samples", name, "bin", "Debug", "net10.0", name + ".dll"));
		}

		[Theory]
		[InlineData("XunitSample", "T:XunitSample.Facts", "xunit boom")]
		[InlineData("NUnitSample", "T:NUnitSample.Tests", "nunit boom")]
		public void RunTests_OnANetCoreAssembly_ReportsEachTestOfItsFramework(string sample, string cref, string message)
		{
			var runTests = site((RunTestsTestRunner)new RunTestsTestRunner().Create(null, null, new System.Xml.XmlDocument().CreateElement("testRunner")));

			var (result, listener) = run(runTests, netCoreSample(sample), cref);

			// One failing test makes the whole run a failure; tests are found by their name
			// suffix.
			Assert.True(result.IsFailure);
			Assert.True(listener.Results.Single(r => r.Name.EndsWith(".Passes")).IsSuccess);
			var failed = listener.Results.Single(r => r.Name.EndsWith(".Fails"));
			Assert.True(failed.IsFailure);
			// StartsWith, so text after the sample's own message doesn't matter.
			Assert.StartsWith(message, failed.Message);
		}

		[Fact]
		public void RunTests_OnANetCoreAdHocMethod_PrintsItsReturnValue()
		{
			var runTests = site((RunTestsTestRunner)new RunTestsTestRunner().Create(null, null, new System.Xml.XmlDocument().CreateElement("testRunner")));

			var (result, listener) = run(runTests, netCoreSample("XunitSample"), "M:XunitSample.Facts.Answer");

			Assert.True(result.IsSuccess);
			// The name comes back without the "M:" prefix of the test path.
			Assert.Equal("XunitSample.Facts.Answer", Assert.Single(listener.Results).Name);
			Assert.Contains("Output: 42", listener.Lines);
		}

		[Fact]
		public void NewProcess_HandsAnAssemblyToItsCustomTestRunner()
		{
			var newProcess = site(new NewProcessTestRunner());

			// A null test path runs the whole assembly.
			var (_, listener) = run(newProcess, Path.Combine(binDir, "CustomSample.dll"), null);

			Assert.Contains("Info: assembly CustomSample", listener.Lines);
		}

		/// <summary>
		/// The process id, as the ad-hoc method of the runner process returns it.
		/// </summary>
		static int runnerProcessId(AlneRio.TestRunner.Framework.ITestRunner testRunner)
		{
			// Runs the sample method that returns the runner process id and parses its single
			// Output line; the assert message shows the lines if the run fails.
			var (result, listener) = run(testRunner, adHocSample, "M:AdHocSample.Calculator.ProcessId");
			Assert.True(result != null && result.IsSuccess, string.Join("\n", listener.Lines));
			return int.Parse(listener.Lines.Single(line => line.StartsWith("Output: ")).Substring("Output: ".Length));
		}

		[Fact]
		public void CachedProcess_IsReusedReplacedWhenDeadAndEndsWithItsManager()
		{
			var client = site(new ClientTestRunner());

			int first = runnerProcessId(client);
			// The same id twice means the cached process was reused.
			Assert.Equal(first, runnerProcessId(client));

			var process = System.Diagnostics.Process.GetProcessById(first);
			// After a kill the client must start another process, which has a new id.
			process.Kill();
			process.WaitForExit();
			int replacement = runnerProcessId(client);
			Assert.NotEqual(first, replacement);

			// Disposing the manager must end the replacement process within 30 seconds.
			processManagerService.Dispose();
			Assert.True(System.Diagnostics.Process.GetProcessById(replacement).WaitForExit(30000));
		}

		[Fact]
		public void Abort_StopsATestThatLoops()
		{
			var client = site(new ClientTestRunner());
			HarnessListener listener = null;
			// Runs on its own thread because the call blocks while the method loops; the sleep
			// gives the loop time to start before Abort.
			var running = new System.Threading.Thread(() => listener = run(client, adHocSample, "M:AdHocSample.Calculator.Loop").Item2);
			running.Start();
			System.Threading.Thread.Sleep(3000);

			client.Abort();

			// The run must return within 20 seconds of Abort and report no results.
			Assert.True(running.Join(20000));
			Assert.Empty(listener.Results);
		}
	}
}
