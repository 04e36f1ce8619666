/*
 * Tests how test runner configuration is gathered, read back and matched. Runners written under
 * one registry name in the machine and user hives are merged with .tdnet files from a directory,
 * overridden by name and put in order. The shipped install folder's .tdnet files must yield the
 * ad-hoc and custom runners, and a TestRunnerInfo written to a registry key must read back field
 * for field. CandidateContext accepts or rejects a runner for a sample assembly by target
 * framework and resolution. The registry tests write real keys under
 * Software\TortaTec\AlneRio.NET.Tests and remove that tree in their finally blocks.
 */
using System.IO;
using System.Linq;
using System.Threading;
using AlneRio.Configuration;
using AlneRio.TestRunner;
using Internal.Rothko;
using Xunit;

namespace AlneRio.Tests
{
	public class ConfigurationTests
	{
		/// <summary>
		/// Relative to a hive's Software key; writeRunner adds the "Software\" prefix and the
		/// runner's own subkey name.
		/// </summary>
		const string registryName = @"TortaTec\AlneRio.NET.Tests\TestRunners";
		static readonly string binDir = Path.GetDirectoryName(typeof(ConfigurationTests).Assembly.Location);
		/// <summary>
		/// Five folders up from the test binaries, then "install".
		/// </summary>
		static readonly string installDir = Path.GetFullPath(Path.Combine(binDir, "..", "..", "..", "..", "..", "install"));

		/// <summary>
		/// Creates or opens Software\&lt;registryName&gt;\&lt;name&gt; under the given hive. The
		/// priority goes, as a string, into the key's unnamed default value, and the other values
		/// are fixed for every runner.
		/// </summary>
		static void writeRunner(Microsoft.Win32.RegistryKey root, string name, string priority, string friendlyName)
		{
			using (var key = root.CreateSubKey(@"Software\" + registryName + @"\" + name))
			{
				key.SetValue(null, priority);
				key.SetValue("FriendlyName", friendlyName);
				key.SetValue("AssemblyPath", "runner.dll");
				key.SetValue("TypeName_Resident", "Runner");
				key.SetValue("TargetFrameworkAssemblyName", "*");
			}
		}

		[Fact]
		public void RegistryAndTdnetFiles_OverrideByNameAndSortByPriority()
		{
			var machine = Microsoft.Win32.Registry.LocalMachine;
			var user = Microsoft.Win32.Registry.CurrentUser;
			var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
			try
			{
				// "Shared" is in both hives, machine at priority 5 and user at 3; only "user
				// shared" is expected in the list, so the user entry takes the place of the
				// machine one.
				writeRunner(machine, "Shared", "5", "machine shared");
				writeRunner(machine, "MachineOnly", "1", "machine only");
				writeRunner(user, "Shared", "3", "user shared");
				// Mono gives registry key names back lower-cased, so the file is named in lower case too.
				writeRunner(user, "fromfile", "2", "user, replaced by the file");
				// An empty priority string; this runner is still expected in the list, and first.
				writeRunner(user, "Disabled", "", "no priority");
				// Priority 4 and a plain TypeName element; this entry is expected to replace the
				// user "fromfile" key (priority 2), to come out PerDomain and to have its
				// AssemblyPath resolved against the directory.
				File.WriteAllText(Path.Combine(directory.FullName, "fromfile.tdnet"),
					"<TestRunner><FriendlyName>file</FriendlyName><AssemblyPath>r.dll</AssemblyPath><TypeName>R</TypeName><Priority>4</Priority></TestRunner>");

				// Reads the real registry through the wrapper, with the same registry name, and
				// takes .tdnet files from the temporary directory.
				var configuration = new AlneRioConfiguration(new Internal.Rothko.Registry(), registryName, false, new Internal.Rothko.DirectoryInfo(directory.FullName));

				// Expected order traced: empty priority, then 1, 3 and 4; machine "Shared" (5) and
				// the user "fromfile" key (2) are gone after the overrides.
				Assert.Equal(new[] { "no priority", "machine only", "user shared", "file" }, configuration.TestRunners.Select(r => r.Name));
				var fromFile = configuration.TestRunners.Last();
				Assert.Equal(TestRunnerType.PerDomain, fromFile.TestRunnerType);
				Assert.Equal(Path.Combine(directory.FullName, "r.dll"), fromFile.AssemblyFullPath);
			}
			finally
			{
				// Passing false means no exception when the key is absent, so cleanup also works
				// after a failure that came before any key was written.
				machine.DeleteSubKeyTree(@"Software\TortaTec\AlneRio.NET.Tests", false);
				user.DeleteSubKeyTree(@"Software\TortaTec\AlneRio.NET.Tests", false);
				directory.Delete(true);
			}
		}

		[Fact]
		public void ShippedTdnetFiles_RegisterTheAdHocAndCustomRunners()
		{
			// Reads the real registry together with the install folder's .tdnet files.
			var runners = new AlneRioConfigurationService(installDir, null).GetConfig(new Internal.Rothko.Registry()).TestRunners;

			var adHoc = runners.Single(r => r.TypeName == "AlneRio.AdHoc.TestRunner.AdHocTestRunner");
			Assert.Equal(TestRunnerType.Resident, adHoc.TestRunnerType);
			Assert.Equal(TargetResolution.None, adHoc.TargetResolution);
			Assert.True(File.Exists(adHoc.AssemblyFullPath));
			var custom = runners.Single(r => r.TypeName == "AlneRio.AdHoc.TestRunner.CustomTestRunner");
			Assert.Equal(TestRunnerType.PerDomain, custom.TestRunnerType);
			Assert.Equal("AlneRio.Framework", custom.TargetFramework.AssemblyName.Name);
			// The custom runner must come before the ad-hoc runner in the configured order.
			Assert.True(runners.ToList().IndexOf(custom) < runners.ToList().IndexOf(adHoc));
		}

		[Fact]
		public void TestRunnerInfo_WrittenToTheRegistry_ReadsBack()
		{
			var written = new TestRunnerInfo("NUnit 2.6", "/opt/nunit.dll", "NUnit.Runner", TestRunnerType.Resident,
				new TargetFrameworkInfo("nunit.framework, Version=2.5-2.6"), TargetResolution.Reference, 7);
			written.ApartmentState = ApartmentState.MTA;
			written.Application = "/opt/nunit.exe";
			// Written through the wrapper's CurrentUser, then read back through a second key
			// handle.
			using (var key = new Internal.Rothko.Registry().CurrentUser.CreateSubKey(@"Software\TortaTec\AlneRio.NET.Tests\NUnit"))
			{
				TestRunnerInfo.Write(key, written);
			}
			try
			{
				TestRunnerInfo read;
				using (var key = new Internal.Rothko.Registry().CurrentUser.OpenSubKey(@"Software\TortaTec\AlneRio.NET.Tests\NUnit"))
				{
					read = TestRunnerInfo.Create(key, "NUnit");
				}

				// Name reads back as the friendly name given at write time, not as the key name
				// "NUnit".
				Assert.Equal("NUnit 2.6", read.Name);
				Assert.Equal("/opt/nunit.dll", read.AssemblyFullPath);
				Assert.Equal("NUnit.Runner", read.TypeName);
				Assert.Equal(TestRunnerType.Resident, read.TestRunnerType);
				// The target framework round-trips as text, including its version range.
				Assert.Equal("nunit.framework, Version=2.5-2.6", read.TargetFramework.ToString());
				Assert.Equal(TargetResolution.Reference, read.TargetResolution);
				Assert.Equal(7, read.Priority);
				Assert.Equal(ApartmentState.MTA, read.ApartmentState);
				Assert.Equal("/opt/nunit.exe", read.Application);
			}
			finally
			{
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TortaTec\AlneRio.NET.Tests");
			}
		}

		/// <summary>
		/// Per case: CustomSample matches a framework range of 0.0-1.0 but not one of 1.0-2.0.
		/// AdHocSample with AlneRio.Framework is no candidate under Reference but is one under
		/// Directory and Hybrid. Hybrid accepts mscorlib 4.0 but not nunit.framework, which None
		/// accepts.
		/// </summary>
		[Theory]
		[InlineData("CustomSample", "AlneRio.Framework, Version=0.0-1.0", TargetResolution.Reference, true)]
		[InlineData("CustomSample", "AlneRio.Framework, Version=1.0-2.0", TargetResolution.Reference, false)]
		[InlineData("AdHocSample", "AlneRio.Framework", TargetResolution.Reference, false)]
		[InlineData("AdHocSample", "AlneRio.Framework", TargetResolution.Directory, true)]
		[InlineData("AdHocSample", "mscorlib", TargetResolution.Directory, false)]
		[InlineData("AdHocSample", "mscorlib, Version=4.0", TargetResolution.Hybrid, true)]
		[InlineData("AdHocSample", "AlneRio.Framework", TargetResolution.Hybrid, true)]
		[InlineData("AdHocSample", "nunit.framework", TargetResolution.Hybrid, false)]
		[InlineData("AdHocSample", "nunit.framework", TargetResolution.None, true)]
		public void CandidateContext_FollowsTheTargetResolution(string sample, string targetFramework, TargetResolution resolution, bool isCandidate)
		{
			// Only the target framework and the resolution vary from case to case.
			var runner = new TestRunnerInfo("R", "r.dll", "R", TestRunnerType.AppDomain, new TargetFrameworkInfo(targetFramework), resolution, 0);

			// The context is built from the sample DLL copied beside the test binaries.
			Assert.Equal(isCandidate, new CandidateContext(Path.Combine(binDir, sample + ".dll")).IsCandidateTestRunner(runner));
		}
	}
}
