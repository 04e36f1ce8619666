using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AlneRio.Options;
using Xunit;

namespace AlneRio.Tests
{
	/// <summary>
	/// The add-in's other commands, each run through the package as the user runs it.
	/// </summary>
	[Collection("Options")]
	public class CommandTests
	{
		/// <summary>
		/// Four levels up from the test assembly's folder: from
		/// tests/AlneRio.Tests/bin/Debug/&lt;framework&gt; this reaches tests, so samples is
		/// tests/Samples.
		/// </summary>
		static readonly string samples = Path.Combine(Path.GetDirectoryName(typeof(CommandTests).Assembly.Location), "..", "..", "..", "..", "Samples");
		/// <summary>
		/// GetFullPath removes the ".." segments, so the path matches exactly where it is compared
		/// with printed text further down.
		/// </summary>
		static readonly string solution = Path.GetFullPath(Path.Combine(samples, "Samples.sln"));

		static string devenv(params string[] args) => DevenvTests.Devenv(new[] { solution }.Concat(args).ToArray());
		/// <summary>
		/// The caret string is split on ':' further down, and its element 1 is read as the line
		/// number.
		/// </summary>
		static string caret(string text) => DevenvTests.Caret("AdHocSample/Calculator.cs", text);

		/// <summary>
		/// Each row gives a Solution Explorer selection (a comma separates several items), one line
		/// the output must hold, and a summary it must hold. The last row selects a test class with
		/// no known framework: the run still starts the assembly and prints an error instead of
		/// results.
		/// </summary>
		[Theory]
		[InlineData(@"Samples\CustomSample", "Info: assembly CustomSample", "1 passed, 0 failed, 0 skipped")]
		[InlineData(@"Samples\CustomSample\Checks", "Info: namespace CustomSample.Checks", "0 passed, 1 failed, 0 skipped")]
		[InlineData(@"Samples\CustomSample\Checks\Check.cs", "Info: member Check", "1 passed, 0 failed, 0 skipped")]
		[InlineData(@"Samples\CustomSample,Samples\OtherSample", "------ Test started: Assembly: OtherSample.dll ------", "========== Total Tests: 2 passed, 0 failed, 0 skipped")]
		[InlineData(@"Samples\XunitSample\Facts.cs", "Test 'XunitSample.Facts.Fails' failed: xunit boom", "1 passed, 1 failed, 1 skipped")]
		[InlineData(@"Samples\AdHocSample\CalculatorTests.cs", "Error: The target type doesn't contain tests from a known test framework or a 'Main' method.", "------ Test started: Assembly: AdHocSample.dll ------")]
		public void RunTests_OnTheSolutionExplorerSelection(string selection, string line, string summary)
		{
			var output = devenv("--select", selection, "--command", "RunTests");

			// The whole output is the failure message, so a failing row shows what was printed.
			Assert.True(output.Contains(line) && output.Contains(summary), output);
		}

		[Theory]
		[InlineData("Client")]
		[InlineData("NewProcess")]
		[InlineData("Server")]
		[InlineData("Debugger")]
		public void TestWith_RunsTheTestWithThatRunner(string command)
		{
			var output = devenv("--caret", caret("public static int Add()"), "--command", command);

			Assert.Contains("1 passed, 0 failed, 0 skipped", output);
			// Comparing with command == "Debugger" checks both ways: the attach and detach lines
			// appear for the Debugger runner and are absent for the others.
			Assert.Equal(command == "Debugger", Regex.IsMatch(output, @"------ Debugger: attached to \d+ \(.*\) with Managed \(.NET Framework\)\s+------ Debugger: detached from \d+"));
		}

		[Fact]
		public void Server_HandsVisualStudiosDteToAnAdHocMethod()
		{
			var dteCaret = DevenvTests.Caret("AdHocSample/CalculatorTests.cs", "SolutionOf");
			// The same target is run in Visual Studio's process (Server) and out of process
			// (RunTests). The first should print the solution path after the header and the second
			// "no DTE"; "\r" is dropped so that line breaks compare as "\n".
			var inProcess = devenv("--caret", dteCaret, "--command", "Server");
			var outOfProcess = devenv("--caret", dteCaret, "--command", "RunTests");

			Assert.Contains("------ Test started: Assembly: AdHocSample.dll ------\n" + solution + "\n", inProcess.Replace("\r", ""));
			Assert.Contains("------ Test started: Assembly: AdHocSample.dll ------\nno DTE\n", outOfProcess.Replace("\r", ""));
		}

		[Fact]
		public void TypeMock_IsThereOnlyWhereItIsInstalled_AndSwitchesItsProfilerOffForOtherProjects()
		{
			// Run before any key exists, so the command is expected to be unavailable.
			var hidden = devenv("--command", "TypeMock");
			var installDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TypeMock"));
			// In a 64-bit process (IntPtr.Size 8) the HKLM key goes under Wow6432Node; the same
			// values go to HKCU as well.
			var keys = new[] {
				Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + (System.IntPtr.Size == 8 ? @"Wow6432Node\" : "") + @"TypeMock\TypeMock.NET"),
				Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\TypeMock\TypeMock.NET") };
			foreach (var key in keys)
			{
				key.SetValue("InstallDir", installDir.FullName);
				key.SetValue("CurrentVersion", "8.0.0");
				key.Close();
			}
			try
			{
				// The devenv process is started with a profiler set in its environment, and the
				// run is expected to pass and print "0x0".
				var output = DevenvTests.Devenv(new[] { solution, "--caret", caret("public static string Profiling()"), "--command", "TypeMock" },
					new System.Collections.Generic.Dictionary<string, string> {
						["COR_PROFILER"] = "{B146457E-9AED-4624-B1E5-968D274416EC}", ["COR_ENABLE_PROFILING"] = "0x1" });

				Assert.StartsWith("devenv: the command is not available", hidden);
				Assert.Contains("1 passed, 0 failed, 0 skipped", output);
				Assert.Contains("0x0", output);
			}
			finally
			{
				// The false argument lets deletion go ahead without throwing when a key is
				// missing, and the whole TypeMock key is removed, not just TypeMock.NET.
				Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + (System.IntPtr.Size == 8 ? @"Wow6432Node\" : "") + "TypeMock", false);
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\TypeMock", false);
			}
		}

		[Fact]
		public void Coverage_IsThereOnlyWithThePerformanceToolsOfAnEnterpriseEdition_AndOpensItsReport()
		{
			// vs14 sets VisualStudioVersion to 14.0 for devenv. Without it (performanceOn17),
			// Performance is expected to be unavailable.
			var vs14 = new System.Collections.Generic.Dictionary<string, string> { ["VisualStudioVersion"] = "14.0" };
			var performanceOn17 = devenv("--command", "Performance");
			// Run before the tools are copied and before the install key exists, so Coverage is
			// expected to be unavailable.
			var noTools = DevenvTests.Devenv(new[] { solution, "--command", "Coverage" }, vs14);
			var vs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VS14"));
			var tools = Directory.CreateDirectory(Path.Combine(vs.FullName, "Team Tools", "Performance Tools"));
			foreach (var tool in new[] { "VSInstr.exe", "VSPerfCmd.exe" })
				File.Copy(Path.Combine(samples, "..", "..", "stubs", "PerformanceTools", "bin", tool), Path.Combine(tools.FullName, tool), true);
			Directory.CreateDirectory(Path.Combine(vs.FullName, "SDK", "bin", "NETFX 4.5.1 Tools"));
			using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\14.0"))
				key.SetValue("InstallDir", Directory.CreateDirectory(Path.Combine(vs.FullName, "Common7", "IDE")).FullName);
			try
			{
				// The InstallDir key exists now but the SDK key does not yet, so Coverage is still
				// expected to be unavailable; it becomes available once InstallationFolder is set
				// below.
				var noSdk = DevenvTests.Devenv(new[] { solution, "--command", "Coverage" }, vs14);
				using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\v8.1A"))
					key.SetValue("InstallationFolder", Path.Combine(vs.FullName, "SDK"));
				var output = DevenvTests.Devenv(new[] { solution, "--caret", caret("public static int Add()"), "--command", "Coverage" }, vs14);
				// Starts coverage on a method that loops, waits three seconds, then aborts it.
				var aborted = DevenvTests.Devenv(new[] { solution, "--caret", caret("public static void Loop()"), "--command", "Coverage", "--sleep", "3000", "--command", "Abort" }, vs14);
				// The runner process of the coverage run, known by its entry point's type on its command line.
				var runner = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("AlneRio.TestRunner.VSPerf.VSPerfTestRunner+OutOfProc"));
				System.Threading.Thread.Sleep(1000);
				var running = Directory.GetDirectories("/proc").Where(dir => { try { return File.ReadAllText(dir + "/cmdline").Contains(runner); } catch (IOException) { return false; } catch (System.UnauthorizedAccessException) { return false; } }).ToList();

				Assert.StartsWith("devenv: the command is not available", performanceOn17);
				Assert.StartsWith("devenv: the command is not available", noTools);
				Assert.StartsWith("devenv: the command is not available", noSdk);
				// VSInstr is expected to be called on the net48 build of AdHocSample with
				// /COVERAGE, and the opened report file to be named after the solution.
				Assert.Contains("VSInstr stand-in: " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "bin", "Debug", "net48", "AdHocSample.dll")) + " /COVERAGE", output);
				Assert.Contains("1 passed, 0 failed, 0 skipped", output);
				Assert.Matches(@"devenv: opened .*Samples@.*\.coverage: VSPerfCmd stand-in report: COVERAGE", output);
				Assert.Contains("Test(s) Aborted", aborted);
				Assert.Empty(running);
			}
			finally
			{
				Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\VisualStudio\14.0", false);
				Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SDKs", false);
			}
		}

		[Fact]
		public void GoToReflector_IsThereOnlyWhereReflectorIsRegistered_AndStartsItWithTheAddIn()
		{
			// Run before the Reflector key exists, so the command is expected to be unavailable.
			var hidden = devenv("--caret", caret("public static int Add()"), "--command", "Reflector");
			var reflector = Path.GetFullPath(Path.Combine(samples, "..", "..", "stubs", "Reflector", "Reflector", "bin", "Reflector.exe"));
			using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TortaTec\AlneRio.NET\Options\Reflector"))
				key.SetValue("Application", reflector);
			try
			{
				var output = devenv("--caret", caret("public static int Add()"), "--command", "Reflector");

				Assert.StartsWith("devenv: the command is not available", hidden);
				Assert.Contains("Reflector stand-in: assemblies AdHocSample", output);
				Assert.Contains("Reflector stand-in: loaded add-in AlneRio.Reflector.VisualStudioPackage", output);
				// Mono gives no process a main window handle, so the code warns that it found none.
				Assert.Contains("------ Status bar: Couldn't find the application window for .NET Reflector", output);
			}
			finally
			{
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TortaTec\AlneRio.NET\Options\Reflector", false);
			}
		}

		[Fact]
		public void ReflectorAddIn_GoToSourceCode_LooksForTheParentVisualStudio()
		{
			var root = Path.GetFullPath(Path.Combine(samples, "..", ".."));
			var configuration = Path.Combine(Path.GetTempPath(), "Reflector.cfg");
			File.WriteAllLines(configuration, new[] { "[AddInManager]", "\"" + Path.Combine(root, "install", "AlneRio.Reflector.dll") + "\"", "",
				"[AssemblyManager]", "\"" + Path.Combine(samples, "AdHocSample", "bin", "Debug", "net48", "AdHocSample.dll") + "\"" });
			var info = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(root, "stubs", "Reflector", "Reflector", "bin", "Reflector.exe") +
				"\" /configuration:\"" + configuration + "\" /select:AdHocSample.Calculator.Add \"/click:Go To Source Code\"") { UseShellExecute = false, RedirectStandardOutput = true };
			info.EnvironmentVariables["DTE_MainWindow"] = "0";

			using (var process = System.Diagnostics.Process.Start(info))
			{
				// ReadToEnd returns once the process closes its output, so the asserts see
				// everything it wrote.
				var output = process.StandardOutput.ReadToEnd();

				Assert.Contains("Reflector stand-in: Browser.MethodDeclaration: Go To Source Code, Toggle &Breakpoint", output);
				// Visual Studio is looked for in the running object table, which Mono lacks.
				Assert.Contains("Reflector stand-in: Go To Source Code: System.DllNotFoundException: Ole32.dll", output);
			}
		}

		[Fact]
		public void GuiApplication_IsThereOnlyWhereItIsRegistered_AndOpensTheSelectedProject()
		{
			// Run before the NUnitGui runner is registered, so the command is expected to be
			// unavailable.
			var hidden = devenv("--select", @"Samples\AdHocSample", "--command", "NUnit");
			var gui = Path.GetFullPath(Path.Combine(samples, "..", "..", "stubs", "NUnitGui", "bin", "nunit.exe"));
			using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TortaTec\AlneRio.NET\TestRunners\NUnitGui"))
			{
				key.SetValue("ApplicationName", "NUnit");
				key.SetValue("Application", gui);
				key.SetValue("TargetFrameworkAssemblyName", "nunit.framework");
			}
			try
			{
				var output = devenv("--select", @"Samples\AdHocSample", "--command", "NUnit", "--sleep", "3000");
				var noProject = devenv("--command", "NUnit");

				Assert.StartsWith("devenv: the command is not available", hidden);
				Assert.Contains("NUnit GUI stand-in: opened " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "bin", "Debug", "net48", "AdHocSample.dll")), output);
				Assert.Contains("Please select a project.", noProject);
			}
			finally
			{
				// Removes the whole TestRunners key, not only NUnitGui.
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TortaTec\AlneRio.NET\TestRunners", false);
			}
		}

		[Fact]
		public void RunTests_WithNothingSelected_RunsNothing()
		{
			Assert.DoesNotContain("Test started", devenv("--command", "RunTests"));
		}

		[Fact]
		public void Solution_RunsEveryProjectOfAKnownFramework()
		{
			// Solution runs the projects with a known framework (together 2 passed, like the
			// two-project row above) and leaves out AdHocSample.
			var output = devenv("--command", "Solution");

			Assert.Contains("------ Test started: Assembly: CustomSample.dll ------", output);
			Assert.Contains("========== Total Tests: 2 passed, 0 failed, 0 skipped", output);
			Assert.DoesNotContain("AdHocSample.dll", output);
		}

		[Fact]
		public void RepeatTestRun_IsDisabledUntilARun_ThenRunsTheSameTargets()
		{
			// RepeatTestRun is tried before any run and expected to be unavailable. After the run
			// of Add, the caret moves to Fail; repeating must run Add again, so "boom" must not
			// appear.
			var output = devenv("--command", "RepeatTestRun", "--caret", caret("public static int Add()"), "--command", "RunTests", "--wait",
				"--caret", caret("public void Fail()"), "--command", "RepeatTestRun");

			Assert.StartsWith("devenv: the command is not available", output);
			Assert.Contains("1 passed, 0 failed, 0 skipped", output);
			Assert.DoesNotContain("boom", output);
		}

		[Fact]
		public void Abort_IsThereOnlyWhileTesting_AndStopsATestThatLoops()
		{
			try
			{
				// In a process of its own, which Abort ends.
				var output = devenv("--options", @"AlneRio.Net\General", "Cache test process between test runs=false",
					"--command", "Abort", "--caret", caret("public static void Loop()"), "--command", "RunTests",
					"--sleep", "3000", "--command", "Abort");

				Assert.True(Regex.Matches(output, "the command is not available").Count == 1, output);
				Assert.Contains("------ Test started: Assembly: AdHocSample.dll ------", output);
				Assert.DoesNotContain("passed,", output);
			}
			finally
			{
				// Deleting the options root puts the defaults back for later tests.
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(OptionPageProperties.OptionsRegistryRoot, false);
			}
		}

		[Fact]
		public void Build_BuildsTheSelectedProject_OrTheSolution()
		{
			// With AdHocSample selected only that project builds; with no selection the solution
			// builds, CustomSample included.
			var selected = devenv("--select", @"Samples\AdHocSample", "--command", "Build");
			var solutionBuild = devenv("--command", "Build");

			Assert.Contains("------ Build started: Project: AdHocSample ------", selected);
			Assert.DoesNotContain("Project: CustomSample", selected);
			Assert.Contains("------ Status bar: Build succeeded", selected);
			Assert.Contains("------ Build started: Project: CustomSample ------", solutionBuild);
		}

		[Fact]
		public void GoToAssociatedCode_GoesBetweenCodeAndTests()
		{
			// From code to its tests, from a test back to the code, and from a class with no
			// associated tests, which gives the status bar message.
			var tests = devenv("--caret", caret("public static int Add()"), "--command", "GoToAssociatedCode");
			var code = devenv("--caret", DevenvTests.Caret("AdHocSample/CalculatorTests.cs", "AddsUp"), "--command", "GoToAssociatedCode");
			var none = devenv("--caret", DevenvTests.Caret("AdHocSample/Samples.cs", "class Program"), "--command", "GoToAssociatedCode");

			Assert.Contains("------ Active document: " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "CalculatorTests.cs")), tests);
			Assert.Contains("------ Active document: " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "Calculator.cs")), code);
			Assert.Contains("------ Status bar: Couldn't find associated test source file.", none);
		}

		[Fact]
		public void GoToCref_OpensTheElement_OrSaysItIsNotThere()
		{
			var found = devenv("--input", "M:AdHocSample.Calculator.Fail", "--command", "GoToCref");
			var missing = devenv("--input", "M:AdHocSample.Calculator.Nope", "--command", "GoToCref");
			var nested = devenv("--input", "T:AdHocSample.Point.Origin", "--command", "GoToCref");

			// Element 1 of the caret string is the line; the column is expected to be 15 here and
			// 16 for the nested type below.
			var line = caret("public void Fail()").Split(':')[1];
			Assert.Contains("------ Active document: " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "Calculator.cs")) + ":" + line + ":15", found);
			Assert.Contains("Couldn't find cref 'M:AdHocSample.Calculator.Nope' in 'Samples' solution.", missing);
			// A type nested in a struct.
			Assert.Contains("------ Active document: " + Path.GetFullPath(Path.Combine(samples, "AdHocSample", "Samples.cs")) + ":" + DevenvTests.Caret("AdHocSample/Samples.cs", "class Origin").Split(':')[1] + ":16", nested);
		}

		[Fact]
		public void GeneralOptions_AreSavedInHKCU_AndReadByTheRuns()
		{
			try
			{
				// Both options are switched off in this devenv run, ProcessId() is run and printed
				// twice, and then CustomSample's project is run. reread is a second devenv run
				// that only shows the saved General page.
				var output = devenv("--options", @"AlneRio.Net\General", "Cache test process between test runs=false",
					"Hide Trace/Debug messages when running all tests in project/solution=false",
					"--caret", caret("ProcessId()"), "--command", "RunTests", "--print", "--command", "RunTests", "--print",
					"--select", @"Samples\CustomSample", "--command", "RunTests");
				var reread = devenv("--options", @"AlneRio.Net\General");

				Assert.Contains("[ ] Cache test process between test runs", output);
				// Reading the options straight from HKCU proves the value was saved there, not
				// just kept in memory.
				Assert.False(new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot).CacheProcess);
				// Captures the digits printed right after each AdHocSample header. Two different
				// ids show that each run used a new process because the cache was off.
				var processIds = Regex.Matches(output, @"------ Test started: Assembly: AdHocSample.dll ------\s+(\d+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
				Assert.Equal(2, processIds.Count);
				Assert.NotEqual(processIds[0], processIds[1]);
				// This line appears because Trace/Debug messages are no longer hidden when a whole
				// project runs.
				Assert.Contains("output of assembly CustomSample", output);
				Assert.Contains("[ ] Hide Trace/Debug messages when running all tests in project/solution", reread);
			}
			finally
			{
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(OptionPageProperties.OptionsRegistryRoot, false);
			}
		}

		[Fact]
		public void SkippedTests_GoToTheTaskList_AndNavigateToTheirCode()
		{
			// Runs the xunit facts, waits for the end, then navigates to the first task.
			var output = devenv("--select", @"Samples\XunitSample\Facts.cs", "--command", "RunTests", "--wait", "--navigate-task", "1");

			Assert.Contains("------ Task List ------\nXunitSample.Facts.Skipped: not yet", output.Replace("\r", ""));
			// Only the line is checked; the text after the last ':' is left open.
			var line = DevenvTests.Caret("XunitSample/Facts.cs", "public void Skipped()").Split(':')[1];
			Assert.Contains("------ Active document: " + Path.GetFullPath(Path.Combine(samples, "XunitSample", "Facts.cs")) + ":" + line + ":", output);
		}
	}
}
