/*
 * Launches an external .NET Reflector process from a Visual Studio automation host, or reuses the
 * one already running, and drives it to load assemblies and select a member by its
 * documentation-comment id. On a fresh start, Start checks the registered executable's assembly
 * version and runtime config, rewrites Reflector.cfg with the add-in path, cache paths and
 * assembly list, and starts the process with the host window handle in its environment. It then
 * waits for the main window, checks its title, and sends load and select requests through a
 * RemoteController bound to that window handle. Failures are reported through the
 * IWarningStatusListener passed in rather than thrown. The nested Utilities class wraps the file,
 * registry-option, process and Win32 calls, and Messages builds the warning texts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections;

using EnvDTE;
using Process = System.Diagnostics.Process;

using Reflector;
using AlneRio.Framework;
using AlneRio.Options;

namespace AlneRio.Services.Reflector {
	public class ReflectorService : Component {
		public static Version SupportedAssemblyVersion = new Version("5.0.0.0");

		// The managed call sets the same process variable as kernel32's, and also where there is no kernel32.
		private static void SetEnvironmentVariable(string lpName, string lpValue) {
			Environment.SetEnvironmentVariable(lpName, lpValue);
		}

		/// <summary>
		/// The one child process kept across Start calls; it is reused while it has not exited and
		/// replaced by a fresh start once it has.
		/// </summary>
		private Process process;
		private DTE dte;

		/// <summary>
		/// Maps each assembly path sent to the running process to the file's last write time at
		/// that moment, so unloadIfChanged can tell whether it must be unloaded before it is loaded
		/// again.
		/// </summary>
		private IDictionary reflectedFiles = new Hashtable();

		public override ISite Site {
			get {
				return base.Site;
			}
			// Siting the component fetches the host's DTE and publishes its main window handle;
			// startReflectorProcess reads dte later, so this must happen before the first Start.
			set {
				base.Site = value;

				if (value != null) {
					dte = (DTE) GetService(typeof(DTE));
					setWindowHandle(dte);
				}
			}
		}

		private static void setWindowHandle(DTE dte) {
			// The handle goes into this process's environment under DTE_MainWindow, so child
			// processes started afterwards inherit it.
			SetEnvironmentVariable("DTE_MainWindow", dte.MainWindow.HWnd.ToString());
		}

		public virtual void Start(IWarningStatusListener warningListener) {
			Start(warningListener, (string[]) null, null);
		}

		public virtual void Start(IWarningStatusListener warningListener, string[] assemblyFiles) {
			Start(warningListener, assemblyFiles, null);
		}

		public virtual void Start(IWarningStatusListener warningListener, string assemblyFile, string cref) {
			Start(warningListener, new string[] { assemblyFile }, cref);
		}

		/// <summary>
		/// If a new process is started here, the assemblies are already listed in the config it was
		/// given, so they are not sent again through the remote controller. Exceptions anywhere
		/// below are caught and reported as an unexpected error, so callers get no exception from
		/// this method.
		/// </summary>
		public virtual void Start(IWarningStatusListener warningListener, string[] assemblyFiles, string cref) {
			try {
				if (process == null || process.HasExited) {
					process = startReflectorProcess(warningListener, assemblyFiles);

					if (process == null) {
						return;
					}

					// we've already started the process so avoid processing the 
					// assemblyFiles below
					assemblyFiles = null;
				}

				string title = null;
				// Polls for up to 5000 ms; on timeout, or if the process exits first, the handle
				// is IntPtr.Zero and the user is warned.
				IntPtr hWnd = Utilities.WaitForMainWindowHandle(ref title, process, 5000);

				if (hWnd == IntPtr.Zero) {
					warningListener.Warn(Messages.CouldNotFindWindow(), null);
					return;
				}

				// A main window titled exactly WarningWindowTitle is taken as Reflector asking for
				// an update, so no load or select is attempted.
				if (title == WarningWindowTitle) {
					string body;
					string message = Messages.ReinstallReflector(out body);
					warningListener.Warn(message, body);
					return;
				}

				// Any other unknown title is only traced; the code still goes on to drive that
				// window.
				if (title != MainWindowTitle) {
					string message = Messages.UnexpectedWindow(title);
					Trace.WriteLine(message);
				}

				openInExistingWindow(warningListener, hWnd, assemblyFiles, cref);
			} catch (Exception ex) {
				string body;
				string message = Messages.UnexpectedError(ex, out body);
				warningListener.Warn(message, body);
			}
		}

		/// <summary>
		/// Returns null after warning when no executable is registered, its version is not the
		/// supported one, or its config does not list a usable runtime; the caller then stops
		/// without showing a window.
		/// </summary>
		private Process startReflectorProcess(IWarningStatusListener warningListener, string[] assemblyFiles) {
			string application = findReflectorApplication(warningListener);

			if (application == null) {
				return null;
			}

			AssemblyName assName = Utilities.GetAssemblyName(application);

			if (assName.Version != SupportedAssemblyVersion) {
				string body;
				string message = Messages.UnknownReflectorAssembly(assName.Version, SupportedAssemblyVersion, application, out body);
				warningListener.Warn(message, body);
				return null;
			}

			string dir = Path.GetDirectoryName(application);
			string reflectorCfg = Path.Combine(dir, "Reflector.cfg");
			// The returned path may differ from the one passed in, because the config is saved to
			// the temp folder when the Reflector folder cannot be written.
			reflectorCfg = setupReflectorCfg(reflectorCfg, assemblyFiles);

			string reflectorAppConfig = Path.Combine(dir, "Reflector.exe.config");
			if (!checkReflectorAppConfig(warningListener, reflectorAppConfig)) {
				return null;
			}

			string args = "/configuration:\"" + reflectorCfg + "\"";

			ProcessStartInfo psi = new ProcessStartInfo(application, args);
			// With UseShellExecute off, the child gets psi.EnvironmentVariables, which start as a
			// copy of this process's environment; the handle is set here explicitly as well.
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["DTE_MainWindow"] = dte.MainWindow.HWnd.ToString();
			TypeMockUtilities.EnableProfiler(psi.EnvironmentVariables, false);

			return Utilities.ProcessStart(psi);
		}

		private string findReflectorApplication(IWarningStatusListener warningListener) {

			// look in the registry settings first
			string optionsReflectorApplication = Utilities.FindOptionsReflectorApplication();
			// The registered path counts only if the file still exists, so a stale setting leads
			// to the same NotRegistered warning as no setting.
			if (optionsReflectorApplication != null) {
				return optionsReflectorApplication;
			}

			// not registered - return null so that the user can be prompted to browse
			warningListener.Warn(Messages.NotRegistered(), null);
			return null;
		}

		/// <summary>
		/// Assemblies are loaded first, then the member is selected and the window brought to the
		/// front. The first character of cref picks the kind, and the whole string, prefix
		/// included, is passed on; for example "T:Ns.Widget" goes to SelectTypeDeclaration.
		/// Namespace ids and unknown prefixes warn and return before SwitchToThisWindow, though the
		/// assemblies stay loaded.
		/// </summary>
		private void openInExistingWindow(IWarningStatusListener warningListener, IntPtr hWnd, string[] assemblyFiles, string cref) {
			RemoteController remoteController = Utilities.CreateRemoteController(hWnd);

			if (assemblyFiles != null) {
				foreach (string assemblyFile in assemblyFiles) {
					unloadIfChanged(remoteController, assemblyFile);
					remoteController.LoadAssembly(assemblyFile);
				}
			}

			if (cref != null) {
				char memberPrefix = cref[0];
				switch (memberPrefix) {
					case 'M':
						remoteController.SelectMethodDeclaration(cref);
						break;
					case 'T':
						remoteController.SelectTypeDeclaration(cref);
						break;
					case 'P':
						remoteController.SelectPropertyDeclaration(cref);
						break;
					case 'E':
						remoteController.SelectEventDeclaration(cref);
						break;
					case 'F':
						remoteController.SelectFieldDeclaration(cref);
						break;
					case 'N':
						warningListener.Warn(Messages.SelectNamespace(), null);
						return;
					default:
						warningListener.Warn(Messages.UnknownCrefPrefix(memberPrefix, cref), null);
						return;
				}
			}

			Utilities.SwitchToThisWindow(hWnd);
		}

		/// <summary>
		/// The first time a path is seen, its time is only recorded. Later, a differing time
		/// unloads it so the following LoadAssembly reads the new file. Keys are compared as exact
		/// strings, so the same file named with different casing is tracked twice.
		/// </summary>
		private void unloadIfChanged(RemoteController remoteController, string assemblyFile) {
			DateTime lastWriteTime = File.GetLastWriteTime(assemblyFile);

			if (reflectedFiles.Contains(assemblyFile)) {
				DateTime lastReadyTime = (DateTime) reflectedFiles[assemblyFile];

				if (lastReadyTime != lastWriteTime) {
					remoteController.UnloadAssembly(assemblyFile);
				}
			}

			reflectedFiles[assemblyFile] = lastWriteTime;
		}

		/// <summary>
		/// Returns true when the config file is missing. If the current runtime is not listed, the
		/// check still passes when the config lists v2.0.50727 and that runtime's mscorlib.dll is
		/// installed; otherwise it warns and returns false.
		/// </summary>
		private static bool checkReflectorAppConfig(IWarningStatusListener warningListener, string configFile) {
			ReflectorAppConfigFile reflectorConfig = Utilities.GetReflectorAppConfigFile(configFile);
			if (reflectorConfig == null) {
				// no config file - no point checking compatibility
				return true;
			}

			string systemVersion = Utilities.GetSystemVersion();

			if (!reflectorConfig.IsSupportedRuntime(systemVersion)) {
				// special case for the .NET 2.0 runtime
				const string spclSystemVersion = "v2.0.50727";
				bool supportedSpclSystemVersion = reflectorConfig.IsSupportedRuntime(spclSystemVersion);

				bool installedSpclSystemVersion = Utilities.IsInstalledVersion(spclSystemVersion);

				if (!supportedSpclSystemVersion || !installedSpclSystemVersion) {
					string body;
					string message = Messages.UnknownDotNetVersion(systemVersion, configFile, out body);
					warningListener.Warn(message, body);
					return false;
				}

				// fall through return true
			}

			return true;
		}

		/// <summary>
		/// Writes the add-in DLL that sits beside this assembly into [AddInManager]. Each of
		/// [AssemblyCache] and [AssemblyManager] is cleared and then filled, and [AssemblyList] is
		/// cleared. [AssemblyManager] gets seven framework DLLs for the current runtime version
		/// followed by any caller assemblies. Paths are written quoted, and %SystemRoot% is written
		/// literally rather than expanded.
		/// </summary>
		private static string setupReflectorCfg(string cfgPath, string[] assemblyFiles) {
			ReflectorConfigFile reflectorCfg = Utilities.GetReflectorConfigFile(cfgPath);

			// add the AddInManager
			string packageLoc = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			string path = Path.Combine(packageLoc, "AlneRio.Reflector.dll");
			reflectorCfg.SetValue("[AddInManager]", "\"" + path + "\"");

			// configure the assembly cache paths
			string version = RuntimeEnvironment.GetSystemVersion();
			reflectorCfg.ClearSection("[AssemblyCache]");
			// With a runtime version of "v4.0.30319" this writes
			// "%SystemRoot%\Microsoft.net\Framework\v4.0.30319" in quotes.
			reflectorCfg.SetValue("[AssemblyCache]", string.Format(@"""%SystemRoot%\Microsoft.net\Framework\{0}""", version));
			reflectorCfg.SetValue("[AssemblyCache]", @"""%SystemRoot%\Assembly""");

			// configure the assembly list
			reflectorCfg.ClearSection("[AssemblyList]");
			reflectorCfg.ClearSection("[AssemblyManager]");
			string[] commonAssemblies = new String[] {
				"mscorlib.dll",
				"System.dll",
				"System.Data.dll",
				"System.Drawing.dll",
				"System.Web.dll",
				"System.Windows.Forms.dll",
				"System.Xml.dll"
			};
			foreach (string assemblyFile in commonAssemblies) {
				reflectorCfg.SetValue("[AssemblyManager]", string.Format(@"""%SystemRoot%\Microsoft.NET\Framework\{0}\" + assemblyFile + @"""", version));
			}
			if (assemblyFiles != null) {
				foreach (string assemblyFile in assemblyFiles) {
					reflectorCfg.SetValue("[AssemblyManager]", "\"" + assemblyFile + "\"");
				}
			}

			try {
				reflectorCfg.Save(cfgPath);
			} catch (UnauthorizedAccessException) {
				// Only the folder changes; for example C:\Tools\Reflector.cfg becomes
				// Reflector.cfg in the user's temp folder, and the caller passes that path on the
				// command line.
				cfgPath = Utilities.GetTempReflectorConfigPath(cfgPath);
				reflectorCfg.Save(cfgPath);
			}

			return cfgPath;
		}

		public class Utilities {

			[DllImport("user32.dll")]
			private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

			public static bool FileExists(string path) {
				return File.Exists(path);
			}

			public static Process ProcessStart(ProcessStartInfo startInfo) {
				return Process.Start(startInfo);
			}

			public static string FindReflectorProApplication() {
				string assemblyNameString = "Reflector, Version=7.0.0.0, Culture=neutral, PublicKeyToken=18ca6bb8dd6a03c3";

				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {

					if (assembly.FullName == assemblyNameString) {
						string application = new Uri(assembly.CodeBase).LocalPath;
						return application;
					}
				}

				return null;
			}

			public static string FindOptionsReflectorApplication() {
				OptionPageProperties props = new OptionPageProperties(@"Software\TortaTec\AlneRio.NET\Options");

				string application = props.ReflectorApplication;
				if (application != null && File.Exists(application)) {
					return application;
				}

				return null;
			}

			public static void SetOptionsReflectorApplication(string application) {
				OptionPageProperties props = new OptionPageProperties(@"Software\TortaTec\AlneRio.NET\Options");

				props.ReflectorApplication = application;
			}

			/// <summary>
			/// Shows a file dialog limited to files named Reflector.exe, owned by the host window
			/// so it stays on top of it; returns null when the user cancels, otherwise the chosen
			/// path.
			/// </summary>
			public static string DownloadOrLocateReflector(Window ownerWindow) {

				using (OpenFileDialog ofd = new OpenFileDialog()) {

					ofd.Filter = "Red Gate's .NET Reflector|Reflector.exe";
					ofd.Title = "Choose a local version of .NET Reflector (Reflector.exe)";

					IWin32Window owner = new Win32Window(ownerWindow.HWnd);
					if (ofd.ShowDialog(owner) == DialogResult.Cancel) {
						return null;
					}

					return ofd.FileName;
				}
			}

			public static bool IsLegacyReflectorLocation(string application) {
				string legacyLocation = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\TortaTec\AlneRio.Net 3\Reflector\Reflector.exe");

				// Both sides are lowercased with the invariant culture, so the match ignores case
				// and does not depend on the user's locale.
				return legacyLocation.ToLower(CultureInfo.InvariantCulture).Equals(application.ToLower(CultureInfo.InvariantCulture));
			}

			/// <summary>
			/// Adapts a raw window handle to IWin32Window so a host window can own a Windows Forms
			/// dialog.
			/// </summary>
			private class Win32Window : IWin32Window {
				IntPtr handle;
	
				public Win32Window(IntPtr handle) {
					this.handle = handle;
				}
	
				public IntPtr Handle {
					get { return handle; }
				}
			}

			public static AssemblyName GetAssemblyName(string assemblyFile) {
				return AssemblyName.GetAssemblyName(assemblyFile);
			}

			public static ReflectorConfigFile GetReflectorConfigFile(string configFileName) {
				ReflectorConfigFile config = new ReflectorConfigFile(configFileName);

				// A missing file yields an empty, unloaded config object, so saving it later
				// creates the file.
				if (File.Exists(configFileName)) {
					config.Load();
				}

				return config;
			}

			public static string GetTempReflectorConfigPath(string path) {
				string filename = Path.GetFileName(path);

				return Path.Combine(Path.GetTempPath(), filename);
			}

			public static TextWriter CreateStreamWriter(string path, bool append) {
				return new StreamWriter(path, append);
			}

			/// <summary>
			/// Checks the handle about every 100 ms for millis / 100 rounds; 5000 gives 50 rounds,
			/// and less than 100 gives none, returning IntPtr.Zero at once. The title is read only
			/// when a handle is found. The loop stops early if the process exits, and Refresh is
			/// needed because Process caches MainWindowHandle.
			/// </summary>
			public static IntPtr WaitForMainWindowHandle(ref string title, Process process, int millis) {
				int iterations = millis / 100;

				for (int i = 0; i < iterations; i++) {
					IntPtr hWnd = process.MainWindowHandle;

					if (hWnd != IntPtr.Zero) {
						title = process.MainWindowTitle;
						return hWnd;
					}
					if (process.WaitForExit(100)) {
						break;
					}

					process.Refresh();
				}

				return IntPtr.Zero;
			}

			public static void SwitchToThisWindow(IntPtr hWnd) {
				SwitchToThisWindow(hWnd, true);
			}

			public static RemoteController CreateRemoteController(IntPtr hWnd) {
				return new RemoteController(hWnd);
			}

			public static ReflectorAppConfigFile GetReflectorAppConfigFile(string configFile) {
				if (!File.Exists(configFile)) {
					return null;
				} 

				// The reader is closed as soon as the constructor returns.
				using (StreamReader reader = new StreamReader(configFile)) {
					return new ReflectorAppConfigFile(reader);
				}
			}

			public static string GetSystemVersion() {
				return RuntimeEnvironment.GetSystemVersion();
			}

			/// <summary>
			/// Derives a sibling runtime folder from the current one: for a runtime directory
			/// C:\Fx\v4\, trimming the slash and taking the parent gives C:\Fx, and the version
			/// passed in is appended before looking for mscorlib.dll there.
			/// </summary>
			public static bool IsInstalledVersion(string version) {
				string dir = RuntimeEnvironment.GetRuntimeDirectory();
				dir = dir.TrimEnd('\\');
				dir = Path.GetDirectoryName(dir);
				dir = Path.Combine(dir, version);

				string mscorlib = Path.Combine(dir, "mscorlib.dll");
				return File.Exists(mscorlib);
			}
		}

		/// <summary>
		/// Builds the warning texts; methods with an out body return a short headline and fill a
		/// longer explanation, matching the listener's Warn(message, body) pair.
		/// </summary>
		public class Messages {
			public static string UnknownReflectorAssembly(Version reflectorAssemblyVersion, Version supportedAssemblyVersion, string reflectorFile, out string body) {
				string message = "You appear to be using a version of .NET Reflector that AlneRio.Net isn't compatible with";
				body = string.Format("Please specify alternative .NET Reflector application using 'Options > AlneRio.Net > Reflector'\r\n" +
					"or check the AlneRio.Net website (http://addin-updates.example) for an updated version.\r\n\r\n" +
					"The target .NET Reflector assembly has a version of '{0}' not '{1}':\r\n" +
					"{2}", reflectorAssemblyVersion, supportedAssemblyVersion, reflectorFile);
				return message;
			}

			public static string UnknownDotNetVersion(string systemVersion, string configFile, out string body) {
				string message = string.Format("You appear to be using a version of .NET ({0}) that .NET Reflector doesn't know about", systemVersion);
				body = string.Format("This can be fixed by adding the line:\r\n" +
					"<supportedRuntime version='{0}' />\r\n" +
					"  to\r\n" +
					"{1}", systemVersion, configFile);
				return message;
			}

			public static string UnknownCrefPrefix(char memberPrefix, string cref) {
				return string.Format("Unknown cref prefix '{0}' in '{1}'", memberPrefix, cref);
			}

			public static string SelectNamespace() {
				return "Navigating to a namespace isn't supported";
			}

			public static string ReinstallReflector(out string body) {
				string message = "It looks like .NET Reflector may require an update";
				body = "When updating .NET Reflector, you will need to ensure that all instances of Visual Studio and Reflector are closed.\r\n" +
					"If you're installing Reflector in a new directory, you can register it using 'Options > AlneRio.Net > Reflector'.";
				return message;
			}

			public static string CouldNotDownload() {
				return "Couldn't find the .NET Reflector application";
			}

			public static string CouldNotFindWindow() {
				return "Couldn't find the application window for .NET Reflector";
			}

			public static string UnexpectedWindow(string title) {
				return string.Format("Unexpected .NET Reflector window: '{0}'", title);
			}

			public static string UnexpectedError(Exception ex, out string body) {
				// Formatting the exception uses its ToString, so the body includes the exception
				// type, message and stack trace.
				body = string.Format("{0}\r\n\r\n" +
					"Please send support@addin-updates.example an email with the contents of this window.", ex);
				return "An unexpected error has occurred";
			}

			public static string NotRegistered() {
				return @"Use 'Options > AlneRio.Net > Reflector' to register .NET Reflector";
			}
		}

		/// <summary>
		/// Start compares the window title exactly against these two values: the first is the
		/// expected main window, and the second means Reflector needs an update.
		/// </summary>
		public const string MainWindowTitle = ".NET Reflector 6";
		public const string WarningWindowTitle = ".NET Reflector";
	}
}
