/*
 * Runs AlneRio.NetCore.AdHoc in a separate process through dotnet exec, borrowing a built sample's
 * runtimeconfig and deps files so that the sample's dependencies resolve, and checks the exit code
 * and the printed text. run finds the repository by its solution file and builds the command line
 * from a cref, an optional sample name and an optional test runner. It returns standard output
 * followed by standard error, and each test passes one cref and asserts on that text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlneRio.NetCore.Tests
{
	/// <summary>
	/// Starts AlneRio.NetCore.AdHoc the way the Visual Studio side does: with the target's
	/// runtimeconfig and deps files.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// Climbs from the test's base directory until a folder holds AlneRio.sln. Above a drive
		/// root Path.GetDirectoryName gives null, so without such a folder the next Path.Combine
		/// throws.
		/// </summary>
		static string root()
		{
			var dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "AlneRio.sln")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		static (int exitCode, string output) run(string cref, string sampleName = "NetCoreSample", string testRunner = null)
		{
			// sample is a path without an extension, and the command line adds
			// .runtimeconfig.json, .deps.json and .dll to it; for example NetCoreSample gives
			// tests/Samples/NetCoreSample/bin/Debug/net10.0/NetCoreSample.dll.
			var sample = Path.Combine(root(), "tests", "Samples", sampleName, "bin", "Debug", "net10.0", sampleName);
			var adHoc = Path.Combine(root(), "install", "AlneRio.NetCore.AdHoc.dll");
			// Passed as --additionalprobingpath so that packages listed in the sample's deps file
			// are found in the local package folder.
			var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
			var info = new ProcessStartInfo("dotnet",
				$"exec --runtimeconfig \"{sample}.runtimeconfig.json\" --depsfile \"{sample}.deps.json\" --additionalprobingpath \"{packages}\" \"{adHoc}\" -assemblyFile:\"{sample}.dll\" -cref:\"{cref}\"" + (testRunner == null ? "" : " -testRunner:" + testRunner))
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using var process = Process.Start(info);
			// All of standard output comes before any standard error, so tests that index lines
			// see the stdout lines first.
			var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output);
		}

		[Fact]
		public void AdHocMethod_PrintsReturnValueAndPassedResult()
		{
			var (exitCode, output) = run("M:NetCoreSample.Widget.Add");

			Assert.Equal(0, exitCode);
			// Splitting on '\n' keeps a trailing '\r' on Windows, hence the Trim. The first line
			// is the method's return value and the second is the JSON result, where the outcome is
			// written as its number: 1 for Passed, 2 for Failed.
			var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal("3", lines[0].Trim());
			Assert.StartsWith("{\"MessageType\":\"TestExecution.TestResult\"", lines[1]);
			Assert.Contains("\"FullyQualifiedName\":\"NetCoreSample.Widget.Add\"", lines[1]);
			Assert.Contains("\"Outcome\":1,", lines[1]);
		}

		[Fact]
		public void ThrowingMethod_GivesFailedOutcomeWithMessage()
		{
			var (exitCode, output) = run("M:NetCoreSample.Widget.Throw");

			// A failing method still gives exit code 0; the failure shows only in the JSON outcome
			// and message, unlike an unknown member, which gives 1.
			Assert.Equal(0, exitCode);
			Assert.Contains("\"Outcome\":2,", output);
			Assert.Contains("\"ErrorMessage\":\"boom\"", output);
		}

		[Fact]
		public void UnknownTestRunner_SaysThatNoneWasFound()
		{
			var (exitCode, output) = run("M:XunitSample.Facts.Passes", "XunitSample", "mstest");

			Assert.Equal(0, exitCode);
			Assert.StartsWith("Couldn't find an appropriate testRunner to execute your tests.", output);
			Assert.DoesNotContain("TestExecution.TestResult", output);
		}

		[Fact]
		public void UnknownMember_ExitsWithOne()
		{
			var (exitCode, output) = run("M:NetCoreSample.Widget.Nope");

			Assert.Equal(1, exitCode);
			Assert.Contains("Couldn't find member with name 'Nope'", output);
		}
	}
}
