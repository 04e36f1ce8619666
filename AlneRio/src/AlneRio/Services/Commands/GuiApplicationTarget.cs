/*
 * Implements a command that launches an external test runner GUI on the selected project's output
 * assembly. The constructor decides availability once, from the configured runner entry for
 * applicationName, and QueryStatus hides the command when it is unavailable. On Exec, the entry is
 * looked up again with the project's test frameworks temporarily registered, and either the 32-bit
 * or the default executable is chosen. The process is then started with TypeMock disabled and
 * ComPlus_Version set where needed. Services are captured when the component is sited, so Site
 * must be set before Exec.
 */
namespace AlneRio.Services.Commands {
	using System;
	using System.ComponentModel;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using EnvDTE;
	using global::Internal.Rothko;
	using TortaTec.ManagedAddIns;
	using TortaTec.ManagedAddIns.Services;
	using AlneRio.TestRunner;

	public class GuiApplicationTarget : Component, IDTCommandTarget, IDynamicCommand {
		private readonly string applicationName;
		private bool isAvailable;
		private DTE dte;
		private TypeMockService typeMockService;
		private OutputWindowService outputWindowService;
		private AnyCpuService anyCpuService;
		private readonly Utilities utilities;

		public GuiApplicationTarget(string applicationName, Utilities utilities = null) {
			// A null argument gets the default Utilities, which reads the configuration and the
			// registry.
			utilities = utilities ?? new Utilities();
			this.applicationName = applicationName;
			this.utilities = utilities;

            global::AlneRio.Configuration.TestRunnerInfo testRunnerInfo = utilities.FindTestRunner(applicationName);
			// Availability is computed only here and never refreshed, so configuration changes
			// after construction don't reach QueryStatus.
			isAvailable = checkAvailable(testRunnerInfo);
		}

        private static bool checkAvailable(global::AlneRio.Configuration.TestRunnerInfo testRunnerInfo) {
			if (testRunnerInfo == null) {
				return false;
			}

			if (testRunnerInfo.Application == null) {
				return false;
			}

			string runtimeVersion = RuntimeEnvironment.GetSystemVersion();
			// Compares the running runtime with the entry's minimum. For example, running
			// "v2.0.50727" against a required "v4.0.30319" makes the command unavailable.
			if (testRunnerInfo.RuntimeVersion != null && toVersion(runtimeVersion) < toVersion(testRunnerInfo.RuntimeVersion)) {
				return false;
			}

			// With no application runtime version given, an existing application file that can't
			// be read as a managed assembly makes the command unavailable; a missing file does
			// not.
			if (testRunnerInfo.ApplicationRuntimeVersion == null && testRunnerInfo.Application != null) {
				if (File.Exists(testRunnerInfo.Application) && !isCompatibleAssembly(testRunnerInfo.Application)) {
					return false;
				}
			}

		    return true;
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption, ref object CommandText) {
			// note: we must provide the 'supported' flag otherwise VS will ignore the
			// command since it will assume it's unsupported and thus
			// ignore our requested enabled/disabled flag.

			if (!Available) {
				StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusInvisible;
			} else
				StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn,
				ref object VariantOut, ref bool handled) {
			handled = true;

			startGuiApplication();
		}

		public bool Available {
			get {
				return isAvailable;
			}
		}

		/// <summary>
		/// Strips one leading "v" and parses the rest, so "v4.0.30319" becomes 4.0.30319. Text that
		/// isn't a version makes the Version constructor throw.
		/// </summary>
		private static Version toVersion(string version) {
			if (version.StartsWith("v")) {
				version = version.Substring(1);
			}
			return new Version(version);
		}

		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;

				// Services are fetched only when a site is set; clearing the site keeps the old
				// references.
				if (value != null) {
					dte = (DTE) GetService(typeof(DTE));
					typeMockService = (TypeMockService) GetService(typeof(TypeMockService));
					outputWindowService = (OutputWindowService) GetService(typeof(OutputWindowService));
					anyCpuService = (AnyCpuService) GetService(typeof(AnyCpuService));
				}
			}
		}

		private void startGuiApplication() {
			Project project = TortaTec.EnvDte.ProjectUtils.SelectedProject(dte);
			if (project == null) {
				outputWindowService.WriteLine("Please select a project.");
				return;
			}

			string assemblyPath = TortaTec.EnvDte.ProjectUtils.GetAssemblyPath(project);
			if (assemblyPath == null) {
				outputWindowService.WriteLine("Couldn't find assembly for project: " + project.Name);
				return;
			}

			IWarningListener warningListener = new TextWriterWarningListener(outputWindowService);

            // Unlike the constructor's lookup, this one registers the project's test frameworks
            // for the duration of the search.
            global::AlneRio.Configuration.TestRunnerInfo testRunnerInfo = utilities.FindTestRunner(applicationName, project, assemblyPath);
			if (testRunnerInfo == null) {
				warningListener.WriteLine("Couldn't find test runner GUI for: " + applicationName);
				return;
			}

			string application = findApplication(testRunnerInfo, assemblyPath);
			if (application == null) {
				outputWindowService.WriteLine("Couldn't find GUI application to launch.");
				return;
			}

			if (!File.Exists(application)) {
				outputWindowService.WriteLine("Couldn't find GUI application at:");
				outputWindowService.WriteLine(application);
				return;
			}

			// The assembly path is passed as one quoted argument, so a path with spaces stays a
			// single argument.
			ProcessStartInfo psi = new ProcessStartInfo(application, "\"" + assemblyPath + "\"");
			// ProcessStartInfo environment variables take effect only when UseShellExecute is
			// false.
			psi.UseShellExecute = false;

			// should disable Type Mock as we don't want to load it in the Gui module.
			typeMockService.DynamicallyDisable(psi.EnvironmentVariables, project, warningListener);

			string frameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion(new FileFacade(), project, RuntimeEnvironment.GetSystemVersion(), warningListener);

			// Example with a required "v4.0.30319": a project on v2.0.50727 is launched only if
			// v4.0.30319 is installed. A project on a later version gets ComPlus_Version set to
			// select that runtime, and an equal version leaves the environment unchanged. Without
			// a required version, ComPlus_Version is always set to the project's framework.
			if (testRunnerInfo.ApplicationRuntimeVersion != null) {
				if (toVersion(frameworkVersion) < toVersion(testRunnerInfo.ApplicationRuntimeVersion)) {
					if (!isRuntimeAvilable(testRunnerInfo.ApplicationRuntimeVersion)) {
						warningListener.WriteLine("This application requires .NET " +
							testRunnerInfo.ApplicationRuntimeVersion + " to run.");
						return;
					}
				} else if (toVersion(frameworkVersion) > toVersion(testRunnerInfo.ApplicationRuntimeVersion)) {
					psi.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
				}
			} else {
				psi.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
			}

			System.Diagnostics.Process.Start(psi);
		}

		private static bool isRuntimeAvilable(string runtimeVersion) {
			string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
			// Looks for a sibling of the current runtime directory named after the version, such
			// as v2.0.50727 beside v4.0.30319. The presence of its mscorlib.dll is taken to mean
			// that runtime is installed.
			runtimeDirectory = Path.Combine(runtimeDirectory, @"..\" + runtimeVersion);
			string mscorlib = Path.Combine(runtimeDirectory, "mscorlib.dll");
			return File.Exists(mscorlib);
		}

		private string findApplication(global::AlneRio.Configuration.TestRunnerInfo testRunnerInfo, string assemblyPath) {
			// Figure out the required bitness based on the target assembly
			bool is32Bit = anyCpuService.Is32Bit(assemblyPath);

			// The x86 executable is used only when it is configured and the target assembly is
			// 32-bit; otherwise the default application is used.
			if (testRunnerInfo.Application86 != null & is32Bit) {
				return testRunnerInfo.Application86;
			}

			return testRunnerInfo.Application;
		}

		private static bool isCompatibleAssembly(string assemblyFile) {
			System.Reflection.AssemblyName assemblyName = null;

			try {
				assemblyName = System.Reflection.AssemblyName.GetAssemblyName(assemblyFile);
			} catch (BadImageFormatException) {
			}

			return assemblyName != null;
		}

		/// <summary>
		/// Finds runner entries in the configuration; its lookups are virtual so a derived
		/// Utilities can replace them.
		/// </summary>
		public class Utilities {
			private readonly IRegistry registry;
			private readonly IFileFacade fileFacade;

			public Utilities() {
				registry = new global::Internal.Rothko.Registry();
				fileFacade = new FileFacade();
			}

            public virtual global::AlneRio.Configuration.TestRunnerInfo FindTestRunner(string applicationName, Project project, string assemblyPath) {
				FileFacade fileFacade = new FileFacade();

				// temporarily register test frameworks for the given project output
				using (new global::AlneRio.Services.TestRunner.AutoRegisterFrameworks(registry, fileFacade, project, assemblyPath)) {
					return FindTestRunner(applicationName);
				}
			}

			public virtual global::AlneRio.Configuration.TestRunnerInfo FindTestRunner(string applicationName) {
                // The configuration is re-created on each call. The first entry whose
                // ApplicationName or Name exactly equals applicationName is returned, and null
                // means no entry matched.
                global::AlneRio.Configuration.AlneRioConfiguration alneRioConfiguration = global::AlneRio.Configuration.AlneRioConfiguration.Create();

				foreach (global::AlneRio.Configuration.TestRunnerInfo testRunnerInfo in alneRioConfiguration.TestRunners) {
					if (testRunnerInfo.ApplicationName == applicationName) {
						return testRunnerInfo;
					}

					// for backwards compatibility.
					if (testRunnerInfo.Name == applicationName) {
						return testRunnerInfo;
					}
				}

				return null;
			}
		}
	}
}
