using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using AlneRio.Framework;

namespace AlneRio.NetCore
{
	/// <summary>
	/// Factory class for creating test runners.
	/// </summary>
	public class TestRunnerFactory
	{
		private const string TestRunnerPrefix = "dotnet-test-";
		private const string TestRunnerExtension = "dll";

		/// <summary>
		/// Create a test runner for an assembly and type name.
		/// </summary>
		/// <param name="testListener">Used to give feedback</param>
		/// <param name="assemblyFile">File path to the assembly to test</param>
		/// <param name="cref">Reference to the item to test</param>
		/// <param name="testRunnerName">Name of the test runner to use</param>
		/// <param name="target">Describes the test's target</param>
		/// <returns>A test runner</returns>
		public static ITestRunner Create(
			ITestListener testListener,
			string assemblyFile,
			string cref,
			string testRunnerName,
			out TestRunnerTarget target)
		{
			// The target is resolved before any runner is chosen and is handed back through the
			// out parameter even when the result is null.
			target = TestRunnerTarget.GetTestRunnerTarget(assemblyFile, cref);

			// Only members can be ad hoc; assembly and namespace targets always fall through to
			// the named runner search.
			if (target.Member != null && useAdHoc(target.Member))
			{
				// An "ad hoc" test
				return new AdHocTestRunner();
			}

			ITestRunner testRunner;

			// Try the specified test runner

			if (testRunnerName != null)
			{
				// A runner among the trusted platform assemblies wins over a copy beside the
				// target assembly.
				testRunner = findPlatformTestRunner(testRunnerName);
				if (testRunner != null) return testRunner;
			}
			else
			{
				// With no runner named, a supported runner that the target depends on is used.
				foreach (var supportedTestRunner in getSupportedTestRunners())
				{
					testRunner = findPlatformTestRunner(supportedTestRunner);
					if (testRunner != null) return testRunner;
				}
			}

			if (testRunnerName != null)
			{
				testRunner = findLocalTestRunner(assemblyFile, testRunnerName);
				if (testRunner != null) return testRunner;
			}

			// didn't find an appropriate test runner.
			testListener.WriteLine(createNotFoundMessage(), Category.Output);
			// Callers must handle null; the not found message has already been written to the
			// listener.
			return null;
		}

		/// <summary>
		/// Should target be run as an "ad hoc" test? I.e. it doesn't have any test runner attributes.
		/// </summary>
		/// <param name="member">Test target</param>
		/// <returns>true = run as an "ad hoc" test</returns>
		private static bool useAdHoc(MemberInfo member)
		{
			// Types, fields and other member kinds are never run ad hoc, even without attributes.
			if (member is PropertyInfo || member is MethodInfo)
			{
				// Any custom attribute at all, not just a test attribute, sends the member to a
				// test runner.
				return !hasCustomAttributes(member);
			}

			return false;
		}

		private static bool hasCustomAttributes(MemberInfo member)
		{
			// Returns on the first attribute, so only whether one exists is checked.
			foreach (var attribute in member.GetCustomAttributes())
			{
				return true;
			}

			return false;
		}

		private static MemberInfo findMemberInfo(string assemblyFile, string cref)
		{
			var assembly = AssemblyLoadUtilities.LoadFrom(assemblyFile);
			return TortaTec.Xml.Documentation.MemberInfoUtilities.FindMemberInfo(assembly, cref);
		}

		private static ITestRunner findPlatformTestRunner(string testRunner)
		{
			// For example "xunit" becomes "dotnet-test-xunit", compared against file names without
			// extension.
			var testRunnerPlatformFilename = TestRunnerPrefix + testRunner;

			var trustedPlatformAssemblies = getTrustedPlatformAssemblies();

			foreach (var trustedPlatformAssembly in trustedPlatformAssemblies)
			{
				var trustedPlatformAssemblyFilename = Path.GetFileNameWithoutExtension(trustedPlatformAssembly);

				if (trustedPlatformAssemblyFilename == testRunnerPlatformFilename)
				{
					return createTestRunner(testRunner, trustedPlatformAssembly);
				}
			}

			return null;
		}

		private static string[] getTrustedPlatformAssemblies()
		{
			// Throws rather than returning an empty list, so a host without this data fails the
			// whole lookup.
			var trustedPlatformAssemblies = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES");

			if (trustedPlatformAssemblies == null)
			{
				throw new Exception("Couldn't find: TRUSTED_PLATFORM_ASSEMBLIES");
			}

			// Entries are full paths separated by the platform's path separator (';' on Windows,
			// ':' elsewhere); only the file name part is compared.
			return trustedPlatformAssemblies.Split(Path.PathSeparator);
		}

		private static ITestRunner findLocalTestRunner(string targetFile, string testRunner)
		{
			var directoryPath = Path.GetDirectoryName(targetFile);

			var testRunnerFilename = TestRunnerPrefix + testRunner;

			// For example "xunit" looks for "dotnet-test-xunit.dll" in the same directory as the
			// target assembly.
			var testRunnerFullpath = Path.Combine(directoryPath, testRunnerFilename + "." + TestRunnerExtension);
			if (File.Exists(testRunnerFullpath))
			{
				return createTestRunner(testRunner, testRunnerFullpath);
			}

			return null;
		}

		private static string createNotFoundMessage()
		{
			var notFoundMessage =
				"Couldn't find an appropriate testRunner to execute your tests.\r\n" +
				"Please ensure your project is a Console Application and has one of the following as a dependency:" +
				Environment.NewLine;
			var testRunners = getSupportedTestRunners();
			foreach (var testRunner in testRunners)
			{
				// Keep this list in step with the cases in createTestRunner.
				notFoundMessage += "\"" + TestRunnerPrefix + testRunner + "\"" + Environment.NewLine;
			}

			notFoundMessage +=
				Environment.NewLine +
				"Alternatively, any method or property without a test attribute can be executed as an \"Ad hoc\" test.";

			return notFoundMessage;
		}

		private static string[] getSupportedTestRunners()
		{
			return new string[]{ "nunit", "xunit" };
		}

		/// <summary>
		/// Create a test runner using information provided.
		/// </summary>
		/// <param name="testRunner">Name of the test runner</param>
		/// <param name="testRunnerAssemblyFile">File name and path of the test runner assembly</param>
		/// <returns>A test runner</returns>
		private static ITestRunner createTestRunner(string testRunner, string testRunnerAssemblyFile)
		{
			// The assembly is loaded before the name is checked, so an unknown name still loads
			// the file first.
			var testRunnerAssembly = AssemblyLoadUtilities.LoadFrom(testRunnerAssemblyFile);

			switch (testRunner)
			{
				case "nunit":
					return new NUnitTestRunner(testRunnerAssembly);

				case "xunit":
					return new XUnitTestRunner(testRunnerAssembly);

				default:
					// Reached only for names that match a runner file but are missing from the
					// switch.
					throw new Exception("Unknown testRunner: " + testRunner);
			}
		}
	}
}
