using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AlneRio.Tests
{
	/// <summary>
	/// The product as its user starts it: the Visual Studio stand-in loads the package from the
	/// install folder, opens the sample solution and carries out the user's actions.
	/// </summary>
	[Collection("Options")]
	public class DevenvTests
	{
		static readonly string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(DevenvTests).Assembly.Location), "..", "..", "..", "..", ".."));
		static readonly string samples = Path.Combine(root, "tests", "Samples");

		public static string Devenv(params string[] args) => Devenv(args, null);

		/// <summary>
		/// devenv's report. A devenv that could not start (its X display refused it) is started once
		/// more.
		/// </summary>
		public static string Devenv(string[] args, System.Collections.Generic.Dictionary<string, string> environment)
		{
			var output = devenv(args, environment);
			return output.Contains("Could not open display") ? devenv(args, environment) : output;
		}

		static string devenv(string[] args, System.Collections.Generic.Dictionary<string, string> environment)
		{
			var devenv = Path.Combine(root, "stubs", "VisualStudio", "bin", "devenv.exe");
			var info = new ProcessStartInfo("mono", "--debug \"" + devenv + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = root,
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			foreach (var variable in environment ?? new System.Collections.Generic.Dictionary<string, string>())
				info.EnvironmentVariables[variable.Key] = variable.Value;
			// A cached runner process that devenv started keeps the output open after devenv has
			// ended, so the output is read up to devenv's last line.
			using (var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = new System.Text.StringBuilder();
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null && line != "------ End ------")
					output.AppendLine(line);
				// devenv that ended early says why on its error output.
				if (line == null)
					output.Append(error.Result);
				return output.ToString();
			}
		}

		/// <summary>
		/// "file:line:column" of the first line of a sample file that holds the text.
		/// </summary>
		public static string Caret(string file, string text)
		{
			var path = Path.Combine(samples, file);
			return path + ":" + (Array.FindIndex(File.ReadAllLines(path), line => line.Contains(text)) + 1) + ":" + 20;
		}

		static string runTests(string file, string text) =>
			Devenv(Path.Combine(samples, "Samples.sln"), "--caret", Caret(file, text), "--command", "RunTests");

		[Theory]
		[InlineData("AdHocSample/Calculator.cs", "public static int Add()")]
		// A parameter whose type name ends in "out" is no out parameter.
		[InlineData("AdHocSample/Samples.cs", "public static int Area(Layout layout)")]
		public void RunTests_AtAPassingAdHocMethod(string file, string text)
		{
			var output = runTests(file, text);

			Assert.Contains("------ Test started: Assembly: AdHocSample.dll ------", output);
			Assert.Contains("1 passed, 0 failed, 0 skipped", output);
			Assert.Contains("------ Status bar: 1 Passed, 0 Failed, 0 Skipped", output);
		}

		[Fact]
		public void RunTests_AtAFailingAdHocMethod_PutsTheFailureInTheErrorList_OnceAfterTwoRuns()
		{
			var output = Devenv(Path.Combine(samples, "Samples.sln"), "--caret", Caret("AdHocSample/Calculator.cs", "public void Fail()"),
				"--command", "RunTests", "--wait", "--command", "RunTests");

			Assert.Contains("0 passed, 1 failed, 0 skipped", output);
			Assert.Contains("------ Status bar: 0 Passed, 1 Failed, 0 Skipped", output);
			var line = Caret("AdHocSample/Calculator.cs", "public void Fail()").Split(':')[1];
			var failure = Path.Combine(samples, "AdHocSample", "Calculator.cs") + "(" + line + "): Test 'M:AdHocSample.Calculator.Fail' failed: boom";
			Assert.Single(output.Split('\n'), l => l.TrimEnd() == failure);
		}

		[Fact]
		public void RunTests_InAClassOfAnAssemblyWithACustomRunner()
		{
			var output = runTests("CustomSample/SampleRunner.cs", "class SampleRunner");

			Assert.Contains("------ Test started: Assembly: CustomSample.dll ------", output);
			Assert.Contains("Info: member SampleRunner", output);
			Assert.Contains("1 passed, 0 failed, 0 skipped", output);
			Assert.Contains("(Custom).", output);
		}

		[Fact]
		public void Package_WithoutTheAddInBesideIt_SaysSo_AndSupportsNoCommand()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PackageAlone"));
			foreach (var file in new[] { "AlneRio.VSPackage.dll", "AlneRio.VSPackage.vsct" })
				File.Copy(Path.Combine(root, "install", file), Path.Combine(folder.FullName, file), true);

			var output = Devenv(Path.Combine(samples, "Samples.sln"), "--package", Path.Combine(folder.FullName, "AlneRio.VSPackage.dll"), "--command", "RunTests");

			Assert.Contains("devenv: the command is not available (status 0)", output);
			Assert.Contains("------ Status bar: Couldn't find 'InstallDir' for AlneRio.Net", output);
		}
	}
}
