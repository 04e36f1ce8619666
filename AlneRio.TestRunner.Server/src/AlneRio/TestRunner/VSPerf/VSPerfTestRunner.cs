/*
 * Instruments built assemblies with the Visual Studio profiling tools and runs their tests in a
 * child process so that trace or coverage data is collected, then opens the result file in the
 * IDE. RunStarted starts VSPerfCmd with a new output file. Each Run finds assemblies with PDBs
 * beside the test assembly, instruments them with VSInstr and runs the tests out of process.
 * RunFinished shuts the monitor down and opens the file if at least one Run got that far. The two
 * concrete runners differ only in their VSInstr and VSPerfCmd switches, their profiler environment
 * and their output extension. Tool lookups, process launching and strong-name verification
 * skipping all go through IUtilities, which the Site setter takes from the host or replaces with
 * DefaultUtilities.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ComponentModel;
using EnvDTE;
using Internal.Rothko;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;
using Registry = Microsoft.Win32.Registry;
using AlneRio.Framework;
using AlneRio.Services;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;
using AlneRio.TestRunner.Server;

namespace AlneRio.TestRunner.VSPerf {
	/// <summary>
	/// Trace profiling variant: it writes .vsp files and sets the CLR profiler environment for the
	/// child test process.
	/// </summary>
	public class PerformanceTestRunner : VSPerfTestRunner {
		public PerformanceTestRunner() : base("vsp") {
		}

		/// <summary>
		/// Adds an upper bound to the base checks. A DTE version above 14.0, for example 15.0,
		/// reports unavailable before the edition and tool checks run.
		/// </summary>
		public override bool Available {
			get {
				if (new Version(dte.Version) > new Version("14.0")) {
					return false;
				}

				return base.Available;
			}
		}

		protected override void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables) {
			// Each supported IDE version turns CLR profiling on with its own profiler class id and
			// turns off the extra profiling modes that version has variables for. 8.0 has no
			// line-profiling entry, and only 10.0 and later set the interaction entry. Any other
			// version string throws.
			switch(dteVersion) {
				case "8.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{b21542ea-98d7-4704-a4c9-73fd1e54203d}";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				case "9.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{6468ec6c-94bd-40d3-bd93-4414565dafbf}";
					environmentVariables["COR_LINE_PROFILING"] = "0";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				case "10.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{09547427-F119-4a1f-A5B2-3D866632EFE0}";
					environmentVariables["COR_LINE_PROFILING"] = "0";
					environmentVariables["COR_INTERACTION_PROFILING"] = "0";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				case "11.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{d9db81db-81fe-4611-815d-144ad522e1b1}";
					environmentVariables["COR_LINE_PROFILING"] = "0";
					environmentVariables["COR_INTERACTION_PROFILING"] = "0";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				case "12.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{B61B010D-1035-48A9-9833-32C2A2CDC294}";
					environmentVariables["COR_LINE_PROFILING"] = "0";
					environmentVariables["COR_INTERACTION_PROFILING"] = "0";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				case "14.0":
					environmentVariables["COR_ENABLE_PROFILING"] = "1";
					environmentVariables["COR_PROFILER"] = "{C60A40F7-B6A2-428C-8E87-E1BF6563F650}";
					environmentVariables["COR_LINE_PROFILING"] = "0";
					environmentVariables["COR_INTERACTION_PROFILING"] = "0";
					environmentVariables["COR_GC_PROFILING"] = "0";
					break;
				default:
					throw new Exception("Unsupported Visual Studio version: " + dteVersion);
			}
		}

		protected override string[] GetVSInstrArguments(string assemblyFile) {
			return new string[] { assemblyFile };
		}

		/// <summary>
		/// The monitor is started in trace mode and writes to the path chosen in RunStarted while
		/// the instrumented tests run.
		/// </summary>
		protected override string[] GetVSPerfCmdArguments(string coverageFile) {
			return new string[] { "/START:TRACE", "/OUTPUT:" + coverageFile };
		}
	}

	/// <summary>
	/// Coverage variant: it instruments with /COVERAGE, starts the monitor in coverage mode and
	/// writes .coverage files.
	/// </summary>
	public class CoverageTestRunner : VSPerfTestRunner {
		public CoverageTestRunner() : base("coverage") {
		}

		/// <summary>
		/// No profiler variables are added, so the child's environment holds only what runOutOfProc
		/// already set.
		/// </summary>
		protected override void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables) {
		}

		protected override string[] GetVSInstrArguments(string assemblyFile) {
			return new string[] { assemblyFile, "/COVERAGE" };
		}

		protected override string[] GetVSPerfCmdArguments(string coverageFile) {
			return new string[] { "/START:COVERAGE", "/OUTPUT:" + coverageFile };
		}
	}

	/// <summary>
	/// Lifetime is split between the site, which sets up the output directory and services, and
	/// each test run, which RunStarted and RunFinished bracket around one or more Run calls. Those
	/// calls share coverageFile and coveredFiles.
	/// </summary>
	public abstract class VSPerfTestRunner : Component, AlneRio.Services.TestRunner.IProjectTestRunner, ITestRunner, ITestRunnerListener, IDynamicTestRunner {
		/// <summary>
		/// Read by Available, Run and the tool lookups, and by the derived PerformanceTestRunner's
		/// upper version check, which is why it is internal.
		/// </summary>
		internal DTE dte;
		/// <summary>
		/// Child test process, read by Abort to kill it; runOutOfProc disposes it and resets it to
		/// null once RunProcess returns.
		/// </summary>
		Process testRunnerProcess;

		/// <summary>
		/// Output file for the current test run, chosen in RunStarted and opened in RunFinished.
		/// </summary>
		string coverageFile;
		string coverageDir;

		Project currentProject;
		/// <summary>
		/// Counts Run calls in this test run that reached test execution; RunFinished opens the
		/// output only when this is above zero.
		/// </summary>
		int coveredFiles;
		/// <summary>
		/// Extension of the output files, used both to name new ones and to choose which ones
		/// clearCoverageDir deletes.
		/// </summary>
		string outputExtension;

		IUtilities Utilities;

		public VSPerfTestRunner(string outputExtension) {
			this.outputExtension = outputExtension;
		}

		/// <summary>
		/// Attaching to a site creates the output directory and resolves DTE and IUtilities.
		/// Detaching (null) deletes this runner's old output files instead. Available and Run both
		/// dereference dte, so they need a site first.
		/// </summary>
		public override ISite Site {
			set {
				base.Site = value;
				if (value != null) {
					createCoverageDir();
					dte = (DTE)GetService(typeof(DTE));

					Utilities = (IUtilities)GetService(typeof(IUtilities));
					if(Utilities == null) {
						Utilities = new DefaultUtilities();
					}
				} else {
					clearCoverageDir();
				}
			}
		}

		protected abstract void SetEnvironmentVariables(string dteVersion, StringDictionary environmentVariables);

		protected abstract string[] GetVSInstrArguments(string assemblyFile);

		protected abstract string[] GetVSPerfCmdArguments(string coverageFile);

		/// <summary>
		/// Reports true only when the IDE is 8.0 or later, is one of the three listed editions, and
		/// both the performance tools and an SDK bin directory can be found. It checks each
		/// condition in that order and stops at the first failure.
		/// </summary>
		public virtual bool Available {
			get {
				if(new Version(dte.Version) < new Version("8.0")) {
					return false;
				}

				switch(dte.Edition) {
					case "Enterprise":
					case "Premium":
					case "Ultimate":
						break;
					default:
						return false;
				}

				string toolsDir = Utilities.FindPerformanceToolsDir(dte);
				if (toolsDir == null) {
					return false;
				}

                string binDir = Utilities.FindSdkBinDir(new NullWarningListener(), dte.Version);
				if (binDir == null) {
				    return false;
				}

				return true;
			}
		}

		/// <summary>
		/// The cast runs on assignment, so a value that is not a Project throws here. The stored
		/// project feeds the framework version and TypeMockService calls in runOutOfProc.
		/// </summary>
		public object CurrentProject {
			set {
				currentProject = (Project)value;
			}
		}

		/// <summary>
		/// Repeats the version, edition and tools checks of Available, but reports the failed check
		/// to the trace listener and returns null. The SDK check is left to executeWithCoverage,
		/// which needs it only for signed assemblies.
		/// </summary>
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			if(new Version(dte.Version) < new Version("8.0")) {
				traceListener.WriteLine("Coverage support is only available on .NET 2.0", Category.Error);
				return null;
			}

			switch(dte.Edition) {
				case "Enterprise":
				case "Premium":
				case "Ultimate":
					break;
				default:
					traceListener.WriteLine("Coverage support is only available on Visual Studio Team/Premium editions.", Category.Error);
					return null;
			}

			string toolsDir = Utilities.FindPerformanceToolsDir(dte);
			if (toolsDir == null) {
				traceListener.WriteLine("Coverage support is only available when the Visual Studio 'Performance Tools' are installed.", Category.Error);
				return null;
			}

			TestRunResult result = executeWithCoverage(testListener,
				traceListener, assemblyPath, testPath, toolsDir);
			return result;
		}

		TestRunResult executeWithCoverage(ITestListener testListener,
			ITraceListener traceListener,
			string assemblyPath, string testPath,
			string toolsDir) {
			IWarningListener warningListener = new TraceWarningListener(traceListener);

			// Only assemblies in the test assembly's own directory are instrumented.
			string assembliesDir = Path.GetDirectoryName(assemblyPath);
			string[] assembliesToCover = findAssembliesToCover(assembliesDir);
			if(assembliesToCover.Length == 0) {
				warningListener.WriteLine("Code coverage only works on assemblies with PDB information.");
				return null;
			}

			string[] unsignedAssembliesToCover;
			// signed is true if any candidate carries a public key token. The unsigned list
			// excludes both signed files and files whose name could not be read.
			bool signed = isSigned(assembliesToCover, out unsignedAssembliesToCover);
			string snFile = null;
			if(signed) {
				// Signed assemblies fail verification once instrumented, so the strong name tool
				// must register verification skipping, and that requires administrator rights.
				if(Utilities.IsAdministrator()) {
					string binDir = Utilities.FindSdkBinDir(warningListener, dte.Version);
					if (binDir == null) {
						warningListener.WriteLine("Coverage support is only available when the .NET SDK is installed.");
						return null;
					}

					snFile = Utilities.FindStrongNameExe(warningListener, dte.Version);
					if (snFile == null) {
						warningListener.WriteLine("The Strong Name utility is required to profile signed assemblies.");
						return null;
					}
				} else {
					warningListener.WriteLine("Please restart Visual Studio as administrator to profile signed assemblies.");
					warningListener.WriteLine("(Close Visual Studio and 'Shift + right-click \u003E Run as administrator' on shortcut)");
                    // Without administrator rights the run falls back to the unsigned candidates,
                    // or gives up if there are none. For example, with A signed and B unsigned,
                    // only B is instrumented.
                    if (unsignedAssembliesToCover.Length == 0) {
						return null;
					}
					warningListener.WriteLine("Profiling only unsigned asemblies.");
					assembliesToCover = unsignedAssembliesToCover;
					signed = false;
				}
			}

			bool is32Bit;
			// Is32Bit reports success false when the assembly cannot run under the profiler as it
			// is. is32Bit then tells whether it will not run in a 32-bit process (abort) or can be
			// forced into one (continue).
			AnyCpuService anyCpuService = (AnyCpuService)GetService(typeof(AnyCpuService));
			bool success = anyCpuService.Is32Bit(assemblyPath, out is32Bit);
			if (!success) {
                // Reaching past this block, success is true in every case.
                if (is32Bit) {
					warningListener.WriteLine("Can't execute with profiler in 64-bit process. Assembly won't execute in 32-bit process.");
					return null;
				} else {
					warningListener.WriteLine("Can't execute with profiler in 64-bit process. Forcing assembly to execute in 32-bit process.");
					success = true;
				}
			}

			// Instrumentation rewrites the assembly files in place before the child process loads
			// them.
			instrumentFiles(traceListener, assembliesToCover, toolsDir);

			TestRunResult result;
			// A null resource in a using statement is allowed and skips Dispose. Unsigned runs
			// therefore register no verification skipping, while signed runs unregister it again
			// after the child exits.
			using (signed ? 
				Utilities.CreateVerificationSkipping(warningListener, snFile) 
				: null) {
				result = runOutOfProc(testListener, traceListener, assemblyPath, testPath, success);
			}

			// Counted only after the child has run, so early returns above leave RunFinished from
			// opening an output file for this call.
			coveredFiles++;
			return result;
		}

		/// <summary>
		/// Example: for [A with token, B without, C unreadable], it returns true with unsigned =
		/// [B]; C's exception is only traced, and C lands in neither group.
		/// </summary>
		static bool isSigned(string[] assemblyFiles, out string[] unsignedAssemblyFiles) {
			bool signed = false;
			ArrayList unsignedAssemblies = new ArrayList();

			foreach (string assemblyFile in assemblyFiles) {
				try {
					AssemblyName assemblyName = AssemblyName.GetAssemblyName(assemblyFile);
					if (assemblyName.GetPublicKeyToken().Length != 0) {
						signed = true;
					} else {
                        unsignedAssemblies.Add(assemblyFile);
					}
				} catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}

			unsignedAssemblyFiles = (string[])unsignedAssemblies.ToArray(typeof(string));
			return signed;
		}

		TestRunResult runOutOfProc(ITestListener testListener,
			ITraceListener traceListener,
			string assemblyPath, string testPath,
			bool is32Bit) {
			// The listeners are passed to the child as remoting URLs, because only strings cross
			// the process boundary in parameters. Both objects must therefore be
			// MarshalByRefObject, or the cast throws.
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

			object[] parameters = new object[] { testListenerUrl, 
				traceListenerUrl, assemblyPath, testPath, null };

			// The delegate exists only to obtain the MethodInfo of OutOfProc.Run, which
			// ProcessInvoker calls in the child with the parameters array in order. The last entry
			// is the null config path.
			MethodInfo methodInfo = new RunDelegate(OutOfProc.Run).Method;
			using (ProcessInvoker invoker = new ProcessInvoker(is32Bit, null, methodInfo, parameters)) {
				ProcessStartInfo startInfo = invoker.StartInfo;
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;

				string frameworkVersion = 
					Utilities.GetFrameworkVersion(
					currentProject,
					System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion(),
					new TraceWarningListener(traceListener));
				// Pins the runtime version the child loads. OutOfProc.Run then clears the variable
				// inside the child so that processes the child starts are not pinned as well.
				startInfo.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;

				TypeMockService typeMockService = (TypeMockService)GetService(typeof(TypeMockService));
				IWarningListener warningListener = new TraceWarningListener(traceListener);
				typeMockService.DynamicallyDisable(startInfo.EnvironmentVariables, currentProject, warningListener);

				// Set last, so the profiler variables override any same-named entries written
				// earlier.
				SetEnvironmentVariables(dte.Version, startInfo.EnvironmentVariables);

				// The started process is kept in testRunnerProcess while it runs, so Abort can kill it.
				Utilities.RunProcess(startInfo, out testRunnerProcess);
				testRunnerProcess.Dispose();
				testRunnerProcess = null;
				
				// The child's exit code is not examined; the result always reports executed and
				// successful.
				TestRunResult result = new TestRunResult();
				result.IsExecuted = true;
				result.IsSuccess = true;
				return result;
			}
		}

		/// <summary>
		/// Exceptions from Kill, such as a process that has already exited, are only written to
		/// debug output.
		/// </summary>
		public void Abort() {
			try {
				if (testRunnerProcess != null) {
					testRunnerProcess.Kill();
				}
			} catch (Exception ex) {
				Debug.WriteLine(ex);
			}
		}

		void instrumentFiles(ITraceListener traceListener,
			string[] assembliesToCover, string toolsDir) {
			// A missing file is reported as an error, yet VSInstr is still called for it, so any
			// failure of the tool shows up as a warning.
			foreach (string assemblyFile in assembliesToCover) {
				if (!File.Exists(assemblyFile)) {
					traceListener.WriteLine("Couldn't find file at: " + assemblyFile, Category.Error);
				}

				string[] args = GetVSInstrArguments(assemblyFile);

				traceListener.WriteLine(string.Format("Instrumenting: {0}", assemblyFile), Category.Info);
				IWarningListener warningListener = new TraceWarningListener(traceListener);
				Utilities.InstrumentFile(warningListener, assemblyFile, toolsDir, args);
			}
		}

		// Converts 'SomeAssembly.pdb' -> 'SomeAssembly.dll'
		static string[] findAssembliesToCover(string dir) {
			ArrayList list = new ArrayList();

			// Each PDB is paired with a .dll of the same base name, otherwise an .exe. When
			// Foo.pdb sits beside Foo.dll and Foo.exe, only Foo.dll is tried. A Foo.dll that is
			// not a managed assembly skips Foo without looking for Foo.exe.
			foreach (string pdb in Directory.GetFiles(dir, "*.pdb")) {
				string assemblyName = Path.GetFileNameWithoutExtension(pdb);

				string dll = Path.Combine(dir, assemblyName + ".dll");
				if (File.Exists(dll)) {
					if (isAssembly(dll)) {
						list.Add(dll);
					}
					continue;
				}

				string exe = Path.Combine(dir, assemblyName + ".exe");
				if (File.Exists(exe)) {
					if (isAssembly(exe)) {
						list.Add(exe);
					}
					continue;
				}
			}

			return (string[]) list.ToArray(typeof(string));
		}

		/// <summary>
		/// GetAssemblyName throws for native or unreadable files, and that counts as not an
		/// assembly.
		/// </summary>
		static bool isAssembly(string path) {
			try {
				AssemblyName name = AssemblyName.GetAssemblyName(path);
				if (name == null) {
					return false;
				}

				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Must run before any Run call of a test run. It resets the counter, picks a new output
		/// file and starts the monitor without waiting on warnings, because a null listener
		/// suppresses failure reports.
		/// </summary>
		public void RunStarted(object sender, EventArgs e) {
			coveredFiles = 0;
			coverageFile = newCoverageFile();

			string[] args = GetVSPerfCmdArguments(coverageFile);

            Utilities.ExecuteOutOfProc(null, getVSPerfCmd(), args, false);
		}

		/// <summary>
		/// Shuts the monitor down first so it has finished writing before the file is checked for
		/// and opened.
		/// </summary>
		public void RunFinished(object sender, EventArgs e) {
			Utilities.ExecuteOutOfProc(null, getVSPerfCmd(), new string[] { "/SHUTDOWN" }, false);

			if (coveredFiles > 0) {
				if (File.Exists(coverageFile)) {
					dte.ItemOperations.OpenFile(coverageFile, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}");
				} else {
					Trace.WriteLine("Couldn't find coverage file at '" + coverageFile + "'");
				}
			}
		}

		/// <summary>
		/// Assumes the performance tools directory can be found; a null from the lookup makes
		/// Path.Combine throw.
		/// </summary>
		string getVSPerfCmd() {
			string performanceToolsDir = Utilities.FindPerformanceToolsDir(dte);
			return Path.Combine(performanceToolsDir, "VSPerfCmd.exe");
		}

        void createCoverageDir() {
			Directory.CreateDirectory(CoverageDir);
		}

		/// <summary>
		/// Runs when the component leaves its site and removes only files with this runner's
		/// extension. Files that cannot be deleted are traced and skipped.
		/// </summary>
		void clearCoverageDir() {
			if (!isSafeToDelete()) return;

			string[] coverageFiles = Directory.GetFiles(CoverageDir, "*." + outputExtension);
			if (coverageFiles.Length == 0) return;

			Trace.WriteLine(String.Format("Deleting {0} coverage file(s).", coverageFiles.Length));
			foreach (string file in coverageFiles) {
				try {
					File.Delete(file);
				} catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}

		/// <summary>
		/// Returns false when more than one devenv process is running, so files another instance
		/// may still use are kept. A failed process query lets deletion proceed.
		/// </summary>
		static bool isSafeToDelete() {
			try {
				return Process.GetProcessesByName("devenv").Length <= 1;
			} catch (Exception ex) {
				Trace.WriteLine(ex);
				return true;
			}
		}

		/// <summary>
		/// The name joins the solution name, an @ and a universal sortable timestamp with colons
		/// swapped for underscores, giving the pattern Name@yyyy-MM-dd HH_mm_ssZ.vsp. Without a
		/// DTE, the name part is Unknown.
		/// </summary>
		string newCoverageFile() {
			string solutionDir = "Unknown";
			if (dte != null) {
				solutionDir = (string) dte.Solution.Properties.Item("Name").Value;
			}

			string timestamp = DateTime.Now.ToString("u").Replace(':', '_');
			string fileName = solutionDir + "@" + timestamp + "." + outputExtension;
			return Path.Combine(CoverageDir, fileName);
		}

		/// <summary>
		/// Computed once under the user's temp path and cached. createCoverageDir, clearCoverageDir
		/// and newCoverageFile all resolve the directory through it.
		/// </summary>
		string CoverageDir {
			get {
				if (coverageDir == null) {
					string tempPath = Path.GetTempPath();
					coverageDir = Path.Combine(tempPath, "Example Vendor\\AlneRio.NET 2.0\\Coverage");
				}
				return coverageDir;
			}
		}

		// The managed call sets the same process variable as kernel32's, and also where there is no kernel32.
		static bool SetEnvironmentVariable(string lpName, string lpValue) {
		    Environment.SetEnvironmentVariable(lpName, lpValue);
		    return true;
		}

		/// <summary>
		/// Its signature must match OutOfProc.Run exactly for the delegate to bind to that method.
		/// </summary>
		private delegate void RunDelegate(string testListener,
			string traceListener, 
			string assemblyPath, string testPath, string testRunnerConfigPath);

		/// <summary>
		/// Entry point executed inside the child process that ProcessInvoker starts.
		/// </summary>
		private class OutOfProc {
			internal static void Run(string testListenerUrl,
				string traceListenerUrl,
				string assemblyPath, string testPath, string testRunnerConfigPath) {
				// Remove the internal COM+ Version variable preventing side-by-side execution.
				SetEnvironmentVariable("ComPlus_Version", null);

				// A remoting channel must be registered before the URLs passed from the parent can
				// be turned back into listener proxies.
				RemotingServicesUtilities.EnsureChannelRegistered();
				ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
				ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
				// testRunnerConfigPath arrives as null from runOutOfProc, and the in-process
				// ServerTestRunner reports results back through the proxies.
				ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath);
				runner.Run(testListener, traceListener, assemblyPath, testPath);
			}
		}

		/// <summary>
		/// Collects the file system, registry and process work used by the runner, so a host can
		/// supply its own implementation through the site.
		/// </summary>
		public interface IUtilities {
			VerificationSkipping CreateVerificationSkipping(IWarningListener warningListener, string snFile);
			int ExecuteOutOfProc(IWarningListener warningListener, string exeFile, string[] args, bool showOutputWithWarning);
			string FindPerformanceToolsDir(DTE dte);
			string FindSdkBinDir(IWarningListener warningListener, string dteVersion);
			string FindStrongNameExe(IWarningListener warningListener, string dteVersion);
			void InstrumentFile(IWarningListener warningListener, string assemblyFile, string toolsDir, string[] args);
			bool IsAdministrator();
			string GetFrameworkVersion(Project project, string runtimeVersion, IWarningListener warningListener);
			int RunProcess(ProcessStartInfo startInfo, out Process process);
		}

		public class DefaultUtilities : IUtilities {
			public bool IsAdministrator() {
				WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}

			public VerificationSkipping CreateVerificationSkipping(IWarningListener warningListener, string snFile) {
				return new VerificationSkipping(warningListener, snFile);
			}

			/// <summary>
			/// Reads InstallDir from the IDE's registry root and goes up two levels. An InstallDir
			/// of X\Common7\IDE\ gives X\Team Tools\Performance Tools, and null is returned if that
			/// directory is absent.
			/// </summary>
			public string FindPerformanceToolsDir(DTE dte) {
				string vsInstallDir = findInstallDir(dte);
				if (vsInstallDir == null) {
					return null;
				}

				string vsPerfDir = Path.Combine(vsInstallDir, @"..\..\Team Tools\Performance Tools");
				if (Directory.Exists(vsPerfDir) == false) return null;

				return Path.GetFullPath(vsPerfDir);
			}

			/// <summary>
			/// A .orig copy whose write time equals the assembly's marks an assembly already
			/// instrumented by an earlier call and not rebuilt since. The copy is moved back first
			/// so instrumentation is not applied on top of itself. If the times differ, the .orig
			/// is left as it is.
			/// </summary>
			public void InstrumentFile(IWarningListener warningListener, 
				string assemblyFile, string toolsDir, string[] args) {
				string assemblyFileOrig = assemblyFile + ".orig";
                if (File.Exists(assemblyFileOrig)) {
                    if (File.GetLastWriteTime(assemblyFileOrig) == File.GetLastWriteTime(assemblyFile)) {
                        File.Delete(assemblyFile);
                        File.Move(assemblyFileOrig, assemblyFile);
                    }
                }

				string vsInstr = Path.Combine(toolsDir, "VSInstr.exe");
				ExecuteOutOfProc(warningListener, vsInstr, args, false);

                // Gives the .orig the instrumented file's write time, which is the marker the
                // check above looks for on the next call.
                if (File.Exists(assemblyFileOrig)) {
                    File.SetLastWriteTime(assemblyFileOrig, File.GetLastWriteTime(assemblyFile));
                }
			}

			/// <summary>
			/// Both failure cases are reported to the listener and return null, which makes
			/// executeWithCoverage give up on signed assemblies.
			/// </summary>
			public string FindStrongNameExe(IWarningListener warningListener, string dteVersion) {
                string sdkBinDir = FindSdkBinDir(warningListener, dteVersion);
				if (sdkBinDir == null) {
					warningListener.WriteLine("Couldn't find .NET SDK directory.");
					return null;
				}

				string snExe = Path.Combine(sdkBinDir, "sn.exe");
				if (File.Exists(snExe) == false) {
					warningListener.WriteLine("Couldn't find Strong Name utility at: " + snExe);
					return null;
				}

				return snExe;
			}

			/// <summary>
			/// Tries the Windows SDK tools folder for the IDE version first. It falls back to the
			/// .NET Framework 2.0 SDK root, which is only consulted when the current runtime's
			/// major version is 2.
			/// </summary>
			public string FindSdkBinDir(IWarningListener warningListener, string dteVersion) {
                string winSdkBinDir = findWinSDKNetFxToolsDir(warningListener, dteVersion);
				if (winSdkBinDir != null) {
					return winSdkBinDir;
				}

				string sdkInstallRoot = findSdkInstallRootv2();
				if (sdkInstallRoot != null) {
					return sdkInstallRoot;
				}

				return null;
			}

			/// <summary>
			/// Maps the IDE version to a Windows SDK version and a subfolder; for example, 11.0
			/// gives v8.0A and bin\NETFX 4.0 Tools. 8.0 returns null without a warning so the
			/// caller uses the fallback.
			/// </summary>
			static string findWinSDKNetFxToolsDir(IWarningListener warningListener, string dteVersion) {
				string toolsVersion;
				switch(dteVersion) {
					case "8.0":
						return null;
					case "9.0":
						toolsVersion = "v6.0A";
						break;
					case "10.0":
						toolsVersion = "v7.0A";
						break;
					case "11.0":
						toolsVersion = "v8.0A";
						break;
					case "12.0":
					case "14.0":
						toolsVersion = "v8.1A";
						break;
					default:
						warningListener.WriteLine("Unknown DTE version: " + dteVersion);
						return null;
				}

				string installationFolder = findInstallationFolder(toolsVersion);
				if (installationFolder == null) {
					Trace.WriteLine("Couldn't find 'Microsoft SDKs'");
					return null;
				}

				string partialPath;
				switch(dteVersion) {
					case "9.0":
						partialPath = @"bin";
						break;
					case "10.0":
						partialPath = @"bin";
						break;
					case "11.0":
						partialPath = @"bin\NETFX 4.0 Tools";
						break;
					case "12.0":
					case "14.0":
						partialPath = @"bin\NETFX 4.5.1 Tools";
						break;
					default:
						warningListener.WriteLine("Don't know path for DTE version: " + dteVersion);
						return null;
				}

				string sdkBinDir = Path.Combine(installationFolder, partialPath);
				if (Directory.Exists(sdkBinDir) == false) {
					warningListener.WriteLine("Couldn't find SDK bin dir at: " + sdkBinDir);
					return null;
				}

				return Path.GetFullPath(sdkBinDir);
			}

			/// <summary>
			/// Returns null when the SDK key is absent or has no InstallationFolder value.
			/// </summary>
			static string findInstallationFolder(string toolsVersion) {
				string keyName = @"SOFTWARE\Microsoft\Microsoft SDKs\Windows\" + toolsVersion;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName)) {
					if (key == null) {
						return null;
					}

					return (string) key.GetValue("InstallationFolder");
				}
			}

			static string findSdkInstallRootv2() {
				string sdkInstallRoot;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework")) {
					if (key == null) {
						return null;
					}

					string registryKey;
					// Only a major version of 2 has a registry value name here; any other runtime
					// makes this lookup return null.
					switch (Environment.Version.Major) {
						case 2:
							registryKey = "sdkInstallRootv2.0";
							break;
						default:
							return null;
					}

					sdkInstallRoot = (string)key.GetValue(registryKey);
					if (sdkInstallRoot == null) {
						return null;
					}
				}

				string sdkBinDir = Path.Combine(sdkInstallRoot, "bin");
				if (Directory.Exists(sdkBinDir) == false) {
					return null;
				}

				return Path.GetFullPath(sdkBinDir);
			}

			/// <summary>
			/// Returns null when the IDE's registry root key is missing.
			/// </summary>
			static string findInstallDir(DTE dte) {
				string registryRoot = dte.RegistryRoot;
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryRoot)) {
					if (key == null) {
						return null;
					}

					return (string)key.GetValue("InstallDir");
				}
			}

			/// <summary>
			/// Quotes every argument, hides the window and waits for exit. A non-zero exit is
			/// reported only when a listener is given, and the captured output is included only
			/// when showOutputWithWarning is true.
			/// </summary>
			public int ExecuteOutOfProc(IWarningListener warningListener,
				string exeFile, string[] args, bool showOutputWithWarning) {
				string argsString = flattenArgs(args);

				ProcessStartInfo startInfo = new ProcessStartInfo(exeFile, argsString);
				if (showOutputWithWarning) {
					startInfo.RedirectStandardOutput = true;
				}
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				Trace.WriteLine("FileName: " + startInfo.FileName);
				Trace.WriteLine("Arguments: " + startInfo.Arguments);

				Process process = Process.Start(startInfo);
				string stdOut = null;
				if (showOutputWithWarning) {
					// Standard output is read to the end before WaitForExit, so a child that fills
					// the pipe buffer cannot block both processes.
					stdOut = process.StandardOutput.ReadToEnd();
					Trace.WriteLine(stdOut);
				}

				process.WaitForExit();
				int exitCode = process.ExitCode;
				process.Dispose();

				if (warningListener != null) {
					if (exitCode != 0) {
						warningListener.WriteLine(string.Format("\"{0}\" {1}", exeFile, argsString));
						warningListener.WriteLine("Failed with exit code: " + exitCode);
						if (stdOut != null) {
							warningListener.WriteLine(stdOut);
						}
					}
				}
				return exitCode;
			}

			/// <summary>
			/// Wraps each argument in quotes and doubles embedded quotes: ["a.dll", "/COVERAGE"]
			/// becomes "a.dll" "/COVERAGE", and x"y becomes "x""y". An empty array gives an empty
			/// string.
			/// </summary>
			static string flattenArgs(string[] args) {
				string argsString = "";
				foreach (string arg in args) {
					if (argsString.Length > 0) {
						argsString += " ";
					}

					string escapedArg = arg.Replace("\"", "\"\"");
					argsString += "\"" + escapedArg + "\"";
				}
				return argsString;
			}

			/// <summary>
			/// Hands the process out only after Start returns, and blocks until it exits. The
			/// caller owns and disposes it.
			/// </summary>
			public int RunProcess(ProcessStartInfo startInfo, out Process process) {
				process = Process.Start(startInfo);
				process.WaitForExit();

				return process.ExitCode;
			}

			public string GetFrameworkVersion(Project project, string runtimeVersion, IWarningListener warningListener) {
				IFileFacade fileFacade = new FileFacade();
				return FrameworkVersionUtilities.GetFrameworkVersion(fileFacade,
					project, runtimeVersion, warningListener);
			}
		}

		/// <summary>
		/// Registers strong-name verification skipping for all assemblies while it is alive and
		/// unregisters it in Dispose. It is meant to wrap the test run in a using block.
		/// </summary>
		public class VerificationSkipping : IDisposable {
			DefaultUtilities utilities;
			IWarningListener warningListener;
			string snFile;

			/// <summary>
			/// This constructor leaves warningListener and snFile null, so Dispose passes a null
			/// file name to ExecuteOutOfProc.
			/// </summary>
			internal VerificationSkipping(DefaultUtilities utilities) {
				this.utilities = utilities;
			}

			public VerificationSkipping(IWarningListener warningListener, string snFile) {
				this.utilities = new DefaultUtilities();
				this.warningListener = warningListener;
				this.snFile = snFile;
				// -Vr * registers skipping at construction, so the effect begins before the child
				// process starts. A failure is reported with the tool's output but does not throw.
				utilities.ExecuteOutOfProc(warningListener, snFile, new string[] {"-Vr", "*"}, true);
			}

			/// <summary>
			/// -Vu * removes the registration again. It runs even if the child run threw, because
			/// the caller disposes this object through using.
			/// </summary>
			public void Dispose() {
				utilities.ExecuteOutOfProc(warningListener, snFile, new string[] {"-Vu", "*"}, true);
			}
		}
	}
}
