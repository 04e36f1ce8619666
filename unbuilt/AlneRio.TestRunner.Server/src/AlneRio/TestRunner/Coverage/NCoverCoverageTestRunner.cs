/*
 * Runs a project's tests in a child process launched under the NCover console, and gathers the XML
 * coverage reports it writes into a per-solution temporary folder. RunStarted clears that folder
 * and the list of reports, each Run call adds one report if tests ran, and RunFinished opens all
 * collected reports at once. runOutOfProc takes the command line a ProcessInvoker builds for
 * OutOfProc.Run and wraps it as arguments to the coverage console, adding environment variables,
 * an assembly filter and, where needed, TypeMock profiler settings. The child reconnects to the
 * caller's listeners through remoting URLs, and the running process is kept in a field so Abort
 * can kill it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Xml;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Policy;
using EnvDTE;
using Microsoft.Win32;
using AlneRio.Framework;
using AlneRio.TestRunner.Framework;
using AlneRio.Services;
using AlneRio.TestRunner.Framework.Util;
using System.Diagnostics.CodeAnalysis;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Server;
using AlneRio.Options;
using JetBrains.dotTrace.Integration;
using Project=EnvDTE.Project;
using AlneRio.TestRunner.Util;
using Internal.Rothko;

namespace AlneRio.TestRunner.Coverage
{
	/// <summary>
	/// Summary description for NCoverTestRunner.
	/// </summary>
	public class NCoverCoverageTestRunner : Component, IProjectTestRunner, IDynamicTestRunner
	{
		// delegate for passing into
		private delegate void RunDelegate(
			string					testListener,
			string					traceListener,
			string					assemblyPath,
			string					testPath,
			string					testRunnerConfigPath
			);

		/// <summary>
		/// Sits between the child process and the caller's listener; counting every forwarded
		/// result lets Run tell whether any test actually ran before it keeps the coverage report.
		/// </summary>
		[Serializable]
		private class CountingTestListener : MarshalByRefObject, ITestListener
		{
			int					testCount = 0;
			ITestListener		testListener;

			public CountingTestListener(
				ITestListener		testListener
				)
			{
				this.testListener = testListener;
			}

			public void TestFinished(
				TestResultSummary	summary
				)
			{
				testCount++;
				testListener.TestFinished(summary);
			}

			public int TestCount {
				get { return testCount; }
			}

			/// <summary>
			/// Returning null gives this object an unlimited remoting lease, so a long test run
			/// cannot outlast it and break the child's callbacks.
			/// </summary>
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
			public override object InitializeLifetimeService()
			{
				// we want infinite remoting. we need to handle possible network
				// outages as well.
				return null;
			}
		}

		private NCoverExplorerApplication	ncoverExplorerApplication = new NCoverExplorerApplication();
		/// <summary>
		/// Holds the console process only while runOutOfProc is waiting on it, so Abort has
		/// something to kill; it is reset to null afterwards.
		/// </summary>
		private System.Diagnostics.Process	testRunnerProcess;
		/// <summary>
		/// Filled by Run, emptied by RunStarted and handed to the coverage explorer by RunFinished.
		/// </summary>
		private ArrayList					coverageFiles = new ArrayList();
		private EnvDTE.Project				currentProject;
		private const string				COVERAGE_EXTENSION = ".xml";

		/// <summary>
		/// Used by OutOfProc.Run inside the child; passing null as the value removes the variable
		/// from that process's own environment.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool SetEnvironmentVariable(
			string lpName,
			string lpValue
			);

		public bool Available {
			get	{
				return ncoverExplorerApplication.IsAvailable;
			}
		}

		public object CurrentProject {
			set	{
				currentProject = (EnvDTE.Project)value;
			}
		}

		public TestRunResult Run(
			ITestListener		testListener,
			ITraceListener		traceListener,
			string				assemblyPath,
			string				testPath
			)
		{
			IFileFacade fileFacade = new FileFacade();
			// The framework version chosen for the project drives both which NCover installation
			// is used and the ComPlus_Version variable set for the child.
			string frameworkVersion = FrameworkVersionUtilities
				.GetFrameworkVersion(
					fileFacade,
					currentProject,
					RuntimeEnvironment.GetSystemVersion(),
					new TraceWarningListener(traceListener));

			NCoverEnvironment ncoverEnvironment = new NCoverEnvironment();

			// Find NCover for the requested version:
			INCoverInfo ncoverInfo = NCoverUtilities.FindPreferredNCover(
				ncoverEnvironment, frameworkVersion);
			if (ncoverInfo == null) {
				NCoverEnvironment environment = new NCoverEnvironment();

				// This special case only changes the message: without a newer runtime on a
				// VS2002-era host there is no usable NCover to report.
				if (RuntimeEnvironment.GetSystemVersion()== "v1.0.3705"
					&& !environment.IsDotNet2Or4Available()) {
					traceListener.WriteLine(
						"NCover can be used with VS2002 if .NET 2.0 is installed.",
						Category.Failure);
					return null;
				}

				traceListener.WriteLine(
					"Couldn't find installed version of NCover.",
					Category.Failure);
				return null;
			}

			// Find the coverage directory:
			string projectDir	= Path.GetDirectoryName(assemblyPath);
			OptionPageProperties properties = new OptionPageProperties(
				@"Software\TortaTec\AlneRio.NET\Options");
			// A saved CoverAssemblies option overrides discovery; only when none is saved are the
			// assemblies found by scanning the test assembly's folder for PDB files.
			string[] assemblyNames = properties.CoverAssemblies;
			if (assemblyNames == null) {
				string[] assemblyFiles = findAssembliesToCover(projectDir);
				assemblyNames = getAssemblyNames(assemblyFiles);
			}
			// An empty list, whether saved or scanned, ends the run before any process starts.
			if (assemblyNames.Length == 0) {
				traceListener.WriteLine(
					"NCover only works with assemblies that have PDB information.",
					Category.Failure);
				return null;
			}
			string coverageFile = getCoverageFile(ncoverInfo, assemblyPath);
		
			// Ensure file we're about to create is out of the way so that
			// the IDE doesn't pick up the same results again.
			if (File.Exists(coverageFile)) {
				File.Delete(coverageFile);
			}

			// Get a counting listener that passes notifications on
			// to the real IDE-based listener:
			CountingTestListener testListenerWrapper = new CountingTestListener(testListener);

			// Exceptions from the child launch propagate out of Run; a null result means setup
			// stopped before launching.
			TestRunResult result = runOutOfProc(
				testListenerWrapper,
				traceListener,
				assemblyPath,
				testPath,
				coverageFile,
				assemblyNames,
				ncoverInfo,
				frameworkVersion);

			// Only show coverage report if there is one:
			if (File.Exists(coverageFile)) {
				// A report is kept only when at least one test finished, so runs that found no
				// tests do not open empty coverage in the explorer.
				if (testListenerWrapper.TestCount > 0) {
					// Save off coverage file for later:
					coverageFiles.Add(coverageFile);
				}
			} else {
				traceListener.WriteLine(
					"NCover couldn't create a coverage report.",
					Category.Failure);
			}
			return result;
		}

		/// <summary>
		/// For NCover 2.1 and later the name gets a timestamp in universal sortable form with
		/// colons turned into underscores, so a time part HH:mm:ss becomes HH_mm_ss and several
		/// reports from one run do not overwrite each other.
		/// </summary>
		private string getCoverageFile(INCoverInfo ncoverInfo, string assemblyPath)
		{
			string assemblyFileName = Path.GetFileNameWithoutExtension(assemblyPath);
			string coverageDir = getCoverageDirectory();
			if (ncoverInfo.Version >= new Version("2.1"))
			{ // add a timestamp so we can keep multiple coverage files from a single run
				assemblyFileName += "." + DateTime.Now.ToString("u").Replace(':', '_');
			}
			string coverageFile = Path.Combine(coverageDir, assemblyFileName + COVERAGE_EXTENSION);
			return coverageFile;
		}

		private static string[] findAssembliesToCover(string dir)
		{
		    ArrayList list = new ArrayList();
		 
		    findAssembliesToCover(dir, list);
		 
		    return (string[]) list.ToArray(typeof(string));
		}

		/// <summary>
		/// A PDB counts only when a DLL or EXE with the same base name sits beside it, and the DLL
		/// wins when both exist; for example Foo.pdb with Foo.dll and Foo.exe adds only Foo.dll.
		/// The walk recurses into every subdirectory with no depth limit.
		/// </summary>
		private static void findAssembliesToCover(string dir, ArrayList assemblyList)
		{
			foreach(string pdb in Directory.GetFiles(dir, "*.pdb")) {
				string fileName    = Path.GetFileNameWithoutExtension(pdb);

				// convention: pdb name = dll name
				string dll = Path.Combine(dir, fileName + ".dll");
				if(File.Exists(dll)) {
					assemblyList.Add(dll);
				} else {
					string exe = Path.Combine(dir, fileName + ".exe");
					if(File.Exists(exe)) {
						assemblyList.Add(exe);
					} else {
						// Had @pdb but found no @dll nor @exe
					}
				}
			}

			// Check for assemblies in sub-directories.
			// This is required for Web applications tests
			// where our assemblies reside in the App_Code
			// directory.
			foreach(string subdir in Directory.GetDirectories(dir)) {
				findAssembliesToCover(subdir, assemblyList);
			}
		} 

		private TestRunResult runOutOfProc(
			ITestListener		testListener,
			ITraceListener		traceListener,
			string				assemblyPath,
			string				testPath,
			string				coverageFile,
			string[]			assemblyNames,
			INCoverInfo			ncoverInfo,
			string				frameworkVersion
			)
		{	
			// Setup parameters to proc wrapper:
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

			// The order must match RunDelegate's parameters; the trailing null becomes
			// testRunnerConfigPath, so the child's ServerTestRunner gets a null config path.
			object[] parameters = new object[] {
				testListenerUrl,
				traceListenerUrl,
				assemblyPath,
				testPath,
				null,
			};
			// The delegate is built only to obtain a MethodInfo for OutOfProc.Run, which
			// ProcessInvoker uses to set up the child command line.
			MethodInfo methodInfo = new RunDelegate(OutOfProc.Run).Method;

			AnyCpuService anyCpuService = (AnyCpuService)
				GetService(typeof(AnyCpuService));
			bool anyCpu32Bit = anyCpuService.Is32Bit(assemblyPath);

			// Find NCover.Console.exe:
			string ncoverConsolePath = Path.Combine(
				ncoverInfo.InstallDir, "NCover.Console.exe");
			// For a 64-bit run, removing " (x86)" from the install path points at the 64-bit
			// console, e.g. "Program Files (x86)\X\NCover.Console.exe" becomes "Program
			// Files\X\NCover.Console.exe"; if that file is absent the run drops to 32-bit.
			if (!anyCpu32Bit) {
				// search for the 64 bit version
				if (ncoverConsolePath.IndexOf(" (x86)") != -1) {
					string new64BitDir = ncoverConsolePath.Replace(" (x86)", "");
					if (File.Exists(new64BitDir)) {
						ncoverConsolePath = new64BitDir;
					} else {
						// there is no 64 bit version - tell user why tests appear to be running as 32 bit
						traceListener.WriteLine("NOTE: NCover Enterprise Edition (64-bit) is required to profile a 64-bit process.", Category.Failure);	
						traceListener.WriteLine("This version of NCover can be downloaded and a trial key obtained from the following location:", Category.Failure);
						traceListener.WriteLine("http://www.ncover.com/download", Category.Failure);
						traceListener.WriteLine("", Category.Failure);
						traceListener.WriteLine("Executing tests in 32-bit process:", Category.Failure);
						traceListener.WriteLine("", Category.Failure);
						// Forcing 32-bit here changes both the ProcessInvoker host bitness and the
						// TypeMock compatibility check further down.
						anyCpu32Bit = true;
					}
				}
			}

			// The invoker's StartInfo first describes the plain test-host command; its FileName
			// and Arguments are read into the coverage arguments below before FileName is replaced
			// with the console path.
			using(ProcessInvoker invoker = new ProcessInvoker(
			    anyCpu32Bit, (XmlDocument)null, methodInfo, parameters))
			{
				ProcessStartInfo startInfo = invoker.StartInfo;
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;

				// Set to framework version to prevent .NET/Java apps
				// from detecting their .NET version as v1.1.4322 if
				// they are compiled for .NET 1.1 but run in a 2.0
				// process as a result of detecting %COMPLUS_VERSION%.
				// This is simply a consequence of using the COM API.
				startInfo.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;

				// A version 4 or later host with NCover older than 3.2 needs the CLR's
				// compatibility setting so the older profiler is still loaded.
				if (Environment.Version.Major >= 4 &&
					ncoverInfo.Version < new Version(3,2))
				{
					startInfo.EnvironmentVariables["COMPLUS_ProfAPI_ProfilerCompatibilitySetting"] = "EnableV2Profiler";
				}

				traceListener.WriteLine(string.Format("NCover v{0} - Code Coverage Analysis for .NET - http://ncover.com", ncoverInfo.Version), Category.Failure);
				traceListener.WriteLine("", Category.Failure);

				if (ncoverInfo.Version < new Version("1.5")) {
					// Create NCover settings for controlling execution.
					// NOTE: ComPlus_Version environment variable in registry
					// doesn't work for versions of NCover before v1.5.
					// Odd because if you run NCover manually, then it works.
					// Must be missing .NET version entry in some GUID setting
					// under HKEY_CLASSES_ROOT\CLSID...note the CLSID passed
					// in to this code was from our own COM DLLs rather
					// than from the installed registry under the GUID
					// information manually...hmmm.
					string settingsFile = Path.Combine(
						Path.GetDirectoryName(assemblyPath),
						"NCover.Settings");
					createSettings13(settingsFile, startInfo.FileName,
						startInfo.Arguments, assemblyNames, coverageFile);

					// Versions before 1.5 take their whole configuration from the settings file,
					// so the test-host command is written there and the console receives only the
					// //r switch.
					startInfo.Arguments = "//r \"" + settingsFile + "\"";
				} else {
					string testProgram = "\"" + startInfo.FileName + "\" " +
						startInfo.Arguments;
					// Coverage is skipped for members marked with any of the three listed
					// attributes, and //x sets the report path that Run later checks for.
					startInfo.Arguments = String.Format(
						"{0} //x \"{1}\" //ea {2}",
						testProgram,
						coverageFile,
						"CoverageExcludeAttribute;System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute;System.Runtime.CompilerServices.CompilerGeneratedAttribute"
						);			
					
					if(ncoverInfo.Version >= new System.Version("2.0"))
					{
						string solutionName = getSolutionName();
						if(solutionName != null)
						{
							startInfo.Arguments += " //p \"" + solutionName + "\"";
						}
					}

					string assemblies = null;
					if (ncoverInfo.Version >= new Version("3.0.6")) {
						// NCover appears not to like passing multiple assemblies without this:
						string escapedAssemblyNames = string.Join(";", assemblyNames).Replace(".", @"[.]");
						assemblies = " //ias " + escapedAssemblyNames;
					} else if(ncoverInfo.Version >= new Version("1.5")) {
						assemblies = " //a " + string.Join(";", assemblyNames);
					}
					if (assemblies != null) {
						// Over the limit the filter is left off entirely, so NCover records every
						// assembly it loads rather than a truncated list; the limit is 1500
						// characters before 2.0 and 10000 from then on.
						int maxArgLength = (ncoverInfo.Version < new Version("2.0")) ? 1500 : 10000;
						if (assemblies.Length <= maxArgLength) {
							startInfo.Arguments += assemblies;
						} else {
							traceListener.WriteLine(string.Format("NOTE: Showing coverage for all assemblies (constraining assembies would have exceeded {0} character limit).", maxArgLength),
								Category.Failure);
						}
					}
				}

				startInfo.FileName = ncoverConsolePath;
				startInfo.WorkingDirectory = Path.GetDirectoryName(assemblyPath);
				// Output is redirected so it can be read whole below and shown to the user when
				// the console exits with a non-zero code.
				startInfo.RedirectStandardOutput = true;

			// Now check if we need to use TypeMock.
			IWarningListener warningListener = new TraceWarningListener(traceListener);
			// TypeMock settings are applied only when TypeMock is installed; the project's
			// reference type decides whether the profiler variables change.
			TypeMockUtilities typeMock = TypeMockUtilities.Find(warningListener);
			if (typeMock != null)
			{
				TypeMockService typeMockService = (TypeMockService)GetService(typeof(TypeMockService));
				switch (typeMockService.ReferencesTypeMock(currentProject as Project))
				{
				case TypeMockService.References.None:
					// No reference to TypeMock - i.e. pure execution.
					break;
				case TypeMockService.References.ReferenceWithoutExpectations:
				{
					// TypeMock Express in use - we need to switch the profiler.
					TypeMockUtilities.EnableProfiler(
						startInfo.EnvironmentVariables,
						false);
				}
				break;
				case TypeMockService.References.ReferenceWithExpectations:
				{
					// Returning null here or just below stops the run before the console is
					// started or any registry keys are written.
					if (!typeMock.IsCompatible(warningListener, ncoverInfo.Version, frameworkVersion, anyCpu32Bit))
					{
						return null;
					}

					// We need to switch to TypeMock Isolator - because this
					// is the only product that supports expectations.
					string profilerName = TypeMockUtilities.FindNCoverProfilerName(
						ncoverInfo.Version);
					if (profilerName == null)
					{
						warningListener.WriteLine("Couldn't find TypeMock profiler name for NCover " + ncoverInfo.Version);
						return null;
					}
					
					typeMock.RunWithTypeMock(startInfo, profilerName, anyCpu32Bit, warningListener);
				}
				break;
				}
			}

				try {
					RegisterNCover registerNCover = null;
					// Per-user COM registration of the profiler happens only for installations
					// that report a CLSID; using on a null reference is allowed and skips Dispose.
					if (ncoverInfo.ProfilerCLSID != null) {
						registerNCover = new RegisterNCover(
							ncoverInfo.InstallDir,
							ncoverInfo.ProfilerCLSID,
							ncoverInfo.ProfilerProgID
						);
					}
					using(registerNCover)
					{
						// Run process and wait:
						Trace.WriteLine(startInfo.FileName, "FileName");
						Trace.WriteLine(startInfo.Arguments, "Arguments");
						Trace.WriteLine(startInfo.Arguments.Length, "Arguments.Length");
						testRunnerProcess = System.Diagnostics.Process.Start(startInfo);
						// All output is read before WaitForExit so the child cannot stall on a
						// full output pipe while this thread waits for it to exit.
						string lineRead = testRunnerProcess.StandardOutput.ReadToEnd();
						Trace.WriteLine(lineRead);
						testRunnerProcess.WaitForExit();
						if (testRunnerProcess.ExitCode != 0)
						{
							traceListener.WriteLine(lineRead, Category.Failure);
						}
					}
				} catch (Exception ex) {
					Trace.WriteLine(ex);
					throw;
				} finally {
					// Disposing and clearing the field leaves Abort nothing to kill once the
					// process is finished.
					if (testRunnerProcess != null) {
						testRunnerProcess.Dispose();
					}
					testRunnerProcess = null;
				}

				// Reaching here reports an executed, successful run whatever the exit code;
				// per-test outcomes reach the caller only through the listeners.
				TestRunResult result = new TestRunResult();
				result.IsExecuted = true;
				result.IsSuccess = true;
				return result;
			}
		}

		/// <summary>
		/// Writes the XML settings file read through //r by NCover versions before 1.5; the
		/// test-host command, the semicolon-joined assembly names and the report path are placed
		/// into it as given.
		/// </summary>
		private static void createSettings13(
			string			settingsFile,
			string			commandLineExe,
			string			commandLineArgs,
			string[]		assemblyNames,
			string			coverageFile
			)
		{
			// Setup NCover settings data:
			string settings = String.Format(
				"<ProfilerSettings>" +
				"\r\n\t<CommandLineExe>{0}</CommandLineExe>" +
				"\r\n\t<CommandLineArgs>{1}</CommandLineArgs>" +
				"\r\n\t<WorkingDirectory />" +
				"\r\n\t<Assemblies>{2}</Assemblies>" +
				"\r\n\t<CoverageFile>{3}</CoverageFile>" +
				"\r\n\t<LogFile />" +
				"\r\n\t<VerboseLog>false</VerboseLog>" +
				"\r\n\t<NoLog>false</NoLog>" +
				"\r\n\t<NoXslCopy>false</NoXslCopy>" +
				"\r\n</ProfilerSettings>",
				commandLineExe,
				commandLineArgs,
				String.Join(";", assemblyNames),
				coverageFile);

			// Write out settings file:
			using (StreamWriter writer = new StreamWriter(settingsFile))
			{
				writer.Write(settings);
			}
		}

		/// <summary>
		/// Reduces full paths to bare names, so "C:\out\Foo.dll" gives "Foo", which is the form the
		/// NCover assembly filters take.
		/// </summary>
		private static string[] getAssemblyNames(string[] assemblyFiles) {
			ArrayList assemblyNames = new ArrayList();
			
			// Get assembly names only (without extension) for NCover 1.3.3:
			foreach (string assembly in assemblyFiles) {
				string assemblyName = Path.GetFileNameWithoutExtension(assembly);
				assemblyNames.Add(assemblyName);
			}

			return (string[]) assemblyNames.ToArray(typeof(string));
		}

		/// <summary>
		/// Kill can fail if the process has just exited or was already disposed; the exception is
		/// only logged so Abort never throws.
		/// </summary>
		public void Abort()
		{
			try {
				if (testRunnerProcess != null) {
					testRunnerProcess.Kill();
				}
			} catch(Exception ex) {
				Debug.WriteLine(ex);
			}
		}

		/// <summary>
		/// Clearing the folder at the start of a run stops the explorer from opening reports left
		/// over from earlier runs.
		/// </summary>
		public void RunStarted(object sender, EventArgs e) {
			string coverageDir = getCoverageDirectory();
			clearCoverageDir(coverageDir);
			coverageFiles.Clear();
		}

		public void RunFinished(object sender, EventArgs e) {
			if (coverageFiles.Count == 0) {
				Trace.WriteLine("No coverage files to open.");
				return;
			}

			// All reports from this run open together, one per test assembly that ran tests.
			ncoverExplorerApplication.Open(
				(string[]) coverageFiles.ToArray(typeof(string)));
		}

		/// <summary>
		/// Creates the folder if needed, then removes earlier reports and their backup copies; a
		/// file that cannot be deleted is logged and left in place.
		/// </summary>
		private static void clearCoverageDir(string coverageDir) {
			if (!Directory.Exists(coverageDir))
				Directory.CreateDirectory(coverageDir);
			deleteFiles(coverageDir, "*.xml");
			deleteFiles(coverageDir, "*.xml.bkp");
		}

		private static void deleteFiles(string coverageDir, string searchPattern) {
			foreach (string fileName in Directory.GetFiles(coverageDir, searchPattern)) {
				try {
					File.Delete(fileName);
				} catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}

		/// <summary>
		/// Reports go into a fixed folder under the temp path, with a subfolder per solution when a
		/// solution name is available, e.g. "&lt;temp&gt;\...\Coverage\MySolution".
		/// </summary>
		private string getCoverageDirectory() {
			// We need to put this specific directory here because the
			// Coverage Explorer only scans one specific directory for input.
			string temp = Path.GetTempPath();
			string coverageDir = Path.Combine(
				temp,
				@"TortaTec\AlneRio.NET 2.0\Coverage");
			string solutionName = getSolutionName();
			if(solutionName != null)
			{
				coverageDir = Path.Combine(coverageDir, solutionName);
			}
			return coverageDir;
		}

		private string getSolutionName()
		{
			// The DTE service is present only when this component is sited in the IDE; without it
			// there is no solution name and callers fall back to the shared folder.
			DTE dte = (DTE)GetService(typeof(DTE));
			if(dte != null)
			{
				return (string)dte.Solution.Properties.Item("Name").Value;
			}
		    else
		    {
                return null;
		    }
		}

        /// <summary>
        /// Registers the NCover profiler as a COM class under the current user's Software\Classes
        /// for the run, so the child can load it without machine-wide registration; Dispose removes
        /// both trees again.
        /// </summary>
        private class RegisterNCover : IDisposable
        {
            readonly string clsIdKeyName;
            readonly string progIdKeyName;

            public RegisterNCover(
                string						installDir,
				string						profilerCLSID,
				string						profilerProgID
                )
            {
				// See:
				// http://channel9.msdn.com/Wiki/ProfilingDotNETApplications
                clsIdKeyName = @"Software\Classes\CLSID\" + profilerCLSID;

                // The CLSID entry points InprocServer32 at CoverLib.dll in the install folder with
                // the Both threading model.
                using(RegistryKey clsidKey = Registry.CurrentUser.CreateSubKey(clsIdKeyName))
                {
					clsidKey.SetValue(null, "NCover Profiler");

                    using(RegistryKey inprocKey = clsidKey.CreateSubKey("InprocServer32"))
                    {
                        string coverLibPath = Path.Combine(installDir, "CoverLib.dll");

                        inprocKey.SetValue(null, coverLibPath);
                        inprocKey.SetValue("ThreadingModel", "Both");
                    }
                }

				// The ProgID entry maps the profiler's name back to the same CLSID.
				progIdKeyName = @"Software\Classes\" + profilerProgID;

				using(RegistryKey profilerKey = Registry.CurrentUser.CreateSubKey(progIdKeyName))
				{
					profilerKey.SetValue(null, "NCover Profiler"); // Probably needs to match the name on CLSID key.

                    using(RegistryKey clsidKey = profilerKey.CreateSubKey("CLSID"))
                    {
                        clsidKey.SetValue(null, profilerCLSID);
                    }
				}
            }

			public void Dispose()
			{
				Registry.CurrentUser.DeleteSubKeyTree(clsIdKeyName);
				Registry.CurrentUser.DeleteSubKeyTree(progIdKeyName);
			}
        }

		/// <summary>
		/// Runs inside the child process started by ProcessInvoker, as the command that the
		/// coverage console profiles.
		/// </summary>
		private class OutOfProc
		{
			internal static void Run(
				string                  testListenerUrl,
				string                  traceListenerUrl,
				string                  assemblyPath,
				string                  testPath,
				string                  testRunnerConfigPath)

			{
				// See comment in runOutOfProc method.
				SetEnvironmentVariable("ComPlus_Version", null);
				// A remoting channel must be registered before Activator.GetObject, or the proxies
				// below cannot call back to the parent.
				RemotingServicesUtilities.EnsureChannelRegistered();
				ITestListener testListener =
					(ITestListener) Activator.GetObject(
					typeof(ITestListener), testListenerUrl);
				ITraceListener traceListener =
					(ITraceListener) Activator.GetObject(
					typeof(ITraceListener), traceListenerUrl);
				ServerTestRunner testRunner = new ServerTestRunner(testRunnerConfigPath);
					testRunner.Run(testListener, traceListener,
						assemblyPath, testPath);
			}
		}
	}
}
