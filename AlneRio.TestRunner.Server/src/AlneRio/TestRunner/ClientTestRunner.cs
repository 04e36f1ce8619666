/*
 * Runs tests in a separate, reusable test runner process and, when debugging is on, attaches the
 * Visual Studio debugger to it. Create fills the settings from an XML configuration section. The
 * Site setter fetches the DTE, ProcessManagerService and AnyCpuService from the container, and
 * CurrentProject supplies the project used for version and debug engine lookups; Run relies on all
 * of these. Run then gets or starts a matching process and forwards the call to that process's
 * runner. While Run is in progress, Abort can stop the debugger and the runner through the fields
 * Run sets.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml;
using EnvDTE;
using TortaTec.EnvDte;
using AlneRio.Framework;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Client;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;

namespace AlneRio.TestRunner {
	public class ClientTestRunner : Component, ITestRunnerInfo, IConfigurationSectionHandler, IProjectTestRunner, ITestRunner, IDynamicTestRunner {
		/// <summary>
		/// Null unless the section has a targetsFile attribute; then it holds the resolved targets
		/// path, which makes SaveAllRequired true and ties Available to the DTE version.
		/// </summary>
		IDictionary buildGlobalProperties;

		private string _frameworkVersion;
		private bool _require32bit;
		private bool _buildRequired;
		private bool _debug;
		private string _debugEngine;
		private ManagedDebugger _debugger;
		private DTE _dte;
		private Project _currentProject;
		private string _testRunnerConfigPath;

		private StringDictionary _environmentVariables;

		private ProcessManagerService _processManagerService;
		private AnyCpuService _anyCpuService;

		ITestRunner _testRunner;

		public ClientTestRunner() {
		}

        public object CurrentProject {
            set {
                _currentProject = (Project)value;
            }
        }

        /// <summary>
        /// False when a targets file is configured and the DTE version is not 8.0, or when
        /// debugging on runtime 1.0 or 1.1; otherwise true.
        /// </summary>
        public virtual bool Available {
            get {
                if (buildGlobalProperties != null && buildGlobalProperties.Count > 0)
                {
                    if (_dte.Version != "8.0")
                    {
                        return false;
                    }
                }

                if (_debug)
                {
                    string currentRuntimeVersion = RuntimeEnvironment.GetSystemVersion();

                    if (currentRuntimeVersion == "v1.0.3705" || currentRuntimeVersion == "v1.1.4322")
                    {
                        return false;
                    }
                }
                        
                return true;
            }
        }

		public ClientTestRunner(bool debug) {
			_debug = debug;
		}
		
		/// <summary>
		/// A non-null site resolves the three services; setting null keeps the ones resolved
		/// earlier.
		/// </summary>
		public override ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;

				if (value != null) {
					_dte = (DTE)GetService(typeof(DTE));
					_processManagerService = (ProcessManagerService)GetService(typeof(ProcessManagerService));
					_anyCpuService = (AnyCpuService)GetService(typeof(AnyCpuService));
				}
			}
		}

		#region IConfigurationSectionHandler Members
		
		/// <summary>
		/// Each attribute is optional and leaves its field unchanged when absent, except
		/// buildRequired, which then defaults to true. Boolean.Parse throws FormatException for
		/// anything but true or false. The handler returns itself as the configuration object.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section) {
			XmlAttribute frameworkVersion = section.Attributes["frameworkVersion"];
			if (frameworkVersion != null) {
				_frameworkVersion = frameworkVersion.Value;
			}

			XmlAttribute require32bit = section.Attributes["require32bit"];
			if (require32bit != null) {
				_require32bit = Boolean.Parse(require32bit.Value);
			}

			XmlAttribute testRunnerConfigPath = section.Attributes["testRunnerConfigPath"];
			if (testRunnerConfigPath != null) {
				_testRunnerConfigPath = testRunnerConfigPath.Value;
			}

			XmlAttribute debug = section.Attributes["debug"];
			if (debug != null) {
				_debug = Boolean.Parse(debug.Value); 
			}			

			XmlAttribute debugEngine = section.Attributes["debugEngine"];
			if (debugEngine != null) {
				_debugEngine = debugEngine.Value;
			}
	
			XmlAttribute buildRequired = section.Attributes["buildRequired"];
			if (buildRequired != null) {
				_buildRequired = Boolean.Parse(buildRequired.Value);
			}
			else {
				_buildRequired = true;
			}

			XmlAttribute targetsFile = section.Attributes["targetsFile"];
			if (targetsFile != null) {
				// Environment variables in the value are expanded, and the result is resolved
				// against the configuration file's directory: a relative sub\x.targets lands in
				// that directory, while Path.Combine keeps a rooted value as is.
				string path = section.BaseURI;
				string dir = Path.GetDirectoryName(new Uri(path).LocalPath);

				string tf = Environment.ExpandEnvironmentVariables(targetsFile.Value);
				tf = Path.Combine(dir, tf);

				buildGlobalProperties = new Hashtable();
				buildGlobalProperties["CustomAfterMicrosoftCommonTargets"] = tf;
			}

			XmlAttribute environmentVariables = section.Attributes["environmentVariables"];
			if (environmentVariables != null) {
				_environmentVariables = new StringDictionary();
				string value = environmentVariables.Value;
				// With "A=1;B=x=y", A gets 1 and B gets x=y. A repeated key keeps the last value,
				// StringDictionary keys ignore case, and pieces without '=' are skipped.
				foreach (string pair in value.Split(';')) {
					// Only the first '=' splits the pair, so a value may contain '='.
					string[] split = pair.Split(new char[] { '=' }, 2);
					if (split.Length < 2) {
						continue;
					}
					string key = split[0];
					string val = split[1];
					_environmentVariables[key] = val;
				}
			}

			return this;
		}

		#endregion

        public bool BuildRequired
        {
            get
            {
                return _buildRequired;
            }
        }

        public bool SaveAllRequired
        {
            get
            {
                return buildGlobalProperties != null;
            }
        }

        public IDictionary BuildGlobalProperties
        {
            get
            {
                return this.buildGlobalProperties;
            }
        }

        /// <summary>
        /// Returns the remote result, or null after tracing the message as Failed on a
        /// SocketException; other exceptions propagate. The finally block clears both fields, so
        /// Abort after Run has ended does nothing.
        /// </summary>
        public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			try {
				// use 32 bit test runner if required or test assembly is 32 bit
				bool is32bit = _require32bit || _anyCpuService.Is32Bit(assemblyPath);

                // combine environment variables
                StringDictionary environmentVariables = combineEnvironmentVariables(_environmentVariables);

                // try to disable TypeMock
                TypeMockService typeMockService = (TypeMockService)this.GetService(typeof(TypeMockService));
				typeMockService.DynamicallyDisable(environmentVariables, _currentProject, new TraceWarningListener(traceListener));

				// let's try and figure out the framework version to use
				string frameworkVersion = _frameworkVersion;
				// A configured version wins; otherwise it is derived from the current project and
				// the running runtime, with warnings sent to the trace listener.
				if (frameworkVersion == null) {
					Internal.Rothko.FileFacade fileFacade = new Internal.Rothko.FileFacade();
                    frameworkVersion = FrameworkVersionUtilities.GetFrameworkVersion(fileFacade, _currentProject, RuntimeEnvironment.GetSystemVersion(), new TraceWarningListener(traceListener));
				}

				// get test runner
				ProcessManager processManager = _processManagerService.GetProcessManager(is32bit, frameworkVersion, _testRunnerConfigPath, environmentVariables);
				_testRunner = processManager.GetTestRunner();

				if (_debug) {
					string debugEngine = getDebugEngine();
					_debugger = new ManagedDebugger(_dte, debugEngine);
				}

				// using accepts a null _debugger. When one is present, it is attached before the
				// tests start and detached on dispose after they return.
				using (_debugger) {
					if (_debugger != null) {
						int processId = processManager.Process.Id;
						_debugger.Attach(processId);
					}

					return _testRunner.Run(testListener, traceListener, assemblyPath, testPath);
				}
			}
			catch (SocketException e) {
				traceListener.WriteLine(e.Message, Category.Failed);
				return null;
			}
			finally {
				_testRunner = null;
				_debugger = null;
			}
		}

		/// <summary>
		/// Copies this process's environment, then overlays the configured variables. TEMP=a in the
		/// process and TEMP=b in the section gives TEMP=b, and null adds nothing.
		/// </summary>
		private static StringDictionary combineEnvironmentVariables(StringDictionary newEnvironmentVariables) {
			StringDictionary originalEnvironmentVariables = new StringDictionary();

			IDictionary environment = Environment.GetEnvironmentVariables();
			foreach (DictionaryEntry e in environment) {
				originalEnvironmentVariables[(string) e.Key] = (string) e.Value;
			}

			if (newEnvironmentVariables != null) {
				foreach (DictionaryEntry e in newEnvironmentVariables) {
					originalEnvironmentVariables[(string) e.Key] = (string) e.Value;
				}
			}
			
			return originalEnvironmentVariables;
		}

        /// <summary>
        /// Stops the debugger before aborting the remote runner, skipping whichever is null.
        /// </summary>
        public void Abort()
        {
            if (_debugger != null)
            {
                _debugger.Stop();
            }

            if (_testRunner != null)
            {
                _testRunner.Abort();
            }
        }

        #region Methods
	    /// <summary>
	    /// An explicit debugEngine setting wins. Otherwise the project's engine is looked up; with
	    /// no project, or when the lookup throws (the exception is traced), the managed engine ID
	    /// is returned.
	    /// </summary>
	    private string getDebugEngine()
		{
			if (_debugEngine != null)
			{
				return _debugEngine;
			}

			try
			{
				Project project = _currentProject;

				if (project != null)
				{
					return DebugEngineUtils.FindDebugEngineID(project);
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e);
			}

			return DebugEngineUtils.EngineID.Managed;
		}
		#endregion
	}
}
