/*
 * Loads test runner objects on demand from an XML configuration section and keeps one per name.
 * Create, called by the configuration system, records the section's testRunners element and the
 * directory that relative paths resolve against. Assigning a Site builds the container that
 * runners are sited in, so both steps must happen before GetTestRunner. Each runner is created
 * from the assembly file and type name in its element and can be passed through its own section
 * handler. It is then cached by name and, if it is a Component, added to the container, whose
 * GetService asks this service first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

using AlneRio.TestRunner.Framework;


namespace AlneRio.Services {
	/// <summary>
	/// Defines a xml configuration section handler with which manages the creation
	/// of individual test runner instances.
	/// </summary>
	public class TestRunnersService : Component, IConfigurationSectionHandler {
		private XmlElement _testRunnersSection;
		private TestRunnersContainer _testRunnersContainer;
		private string _baseDirectory;
		private IDictionary _testRunnerDictionary = new Hashtable();
		
		public object Create(object parent, object configContext, XmlNode section) {
			string baseUri = section.BaseURI;
			if (baseUri != null && baseUri.Length > 0) {
				// A section read from a file resolves assembly paths against that file's folder; a
				// section without a base URI falls back to the process's current directory.
				_baseDirectory = Path.GetDirectoryName(new Uri(baseUri).LocalPath);
			} else {
				_baseDirectory = Directory.GetCurrentDirectory();
			}
			_testRunnersSection = (XmlElement) section.SelectSingleNode("testRunners");
			return this;
		}
		
		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null) {
					_testRunnersContainer = new TestRunnersContainer(this);
				} else {
					// Remove all components from the test runners container.
					foreach (IComponent component in _testRunnersContainer.Components) {
						_testRunnersContainer.Remove(component);
					}
				}
			}
		}
		
		public virtual ITestRunner GetTestRunner(string name) {
			ITestRunner testRunner = 
				(ITestRunner)_testRunnerDictionary[name];
			if (testRunner == null) {
				// Will create and initialize a new one if not found.
				XmlElement testRunnerSection = findTestRunnerByName(name);
				if (testRunnerSection == null) {
					throw new ApplicationException(
						"Couldn't find TestRunner with name '" + name + "'");
				}
				XmlAttribute nameAttribute = testRunnerSection.Attributes["name"];
				if (nameAttribute == null) {
					throw new ApplicationException(
						"name attribute not specified in testRunner");
				}
				// A runner whose element lists no matching runtime version returns null and is not
				// cached, so its element is checked again on every request.
				if (!isSupportedRuntime(testRunnerSection)) {
					return null;
				}
				XmlAttribute assemblyFileAttribute = 
					testRunnerSection.Attributes["assemblyFile"];
				if (assemblyFileAttribute == null) {
					throw new ApplicationException(
						"assemblyFile attribute not specified in testRunner with name '" + name + "'");
				}
				XmlAttribute typeNameAttribute = 
					testRunnerSection.Attributes["typeName"];
				if (typeNameAttribute == null) {
					throw new ApplicationException(
						"typeName attribute not specified in testRunner with name '" + name + "'");
				}
				// CreateInstanceFrom loads the assembly from the resolved full path and creates
				// the named type through its parameterless constructor.
				object o =
					Activator.CreateInstanceFrom(
						toFullPath(assemblyFileAttribute.Value), 
						typeNameAttribute.Value).Unwrap();
				// A section handler is given this service as parent and the runner's own element,
				// and whatever its Create returns becomes the runner.
				if (o is IConfigurationSectionHandler) {
					IConfigurationSectionHandler handler =
						(IConfigurationSectionHandler)o;
					o = handler.Create(this, null, testRunnerSection);
				}
				testRunner = o as ITestRunner;
				if (testRunner == null) {
					throw new ApplicationException(
						"testRunner '" + nameAttribute.Value + 
						"' does not derive from " + typeof(ITestRunner).AssemblyQualifiedName);
				}
				// Add to collections
				_testRunnerDictionary[name] = testRunner;
				// Runners that are Components are sited through the container under the element's
				// name attribute.
				Component component = testRunner as Component;
				if (component != null) {
					_testRunnersContainer.Add(component, nameAttribute.Value);
				}
			}
			return testRunner;
		}
		
		bool isSupportedRuntime(XmlElement testRunnerSection) {
			XmlAttribute supportedRuntimesAttribute = 
				testRunnerSection.Attributes["supportedRuntimeVersions"];
			if (supportedRuntimesAttribute == null) {
				return true;
			}
			// The attribute holds versions separated by ';', and each is compared exactly with the
			// running CLR version string. For example, "v2.0.50727;v4.0.30319" accepts a process
			// whose system version is "v4.0.30319".
			string[] supportedRuntimes = 
				supportedRuntimesAttribute.Value.Split(";".ToCharArray());
			foreach (string version in supportedRuntimes) {
				if (version == RuntimeEnvironment.GetSystemVersion()) {
					return true;
				}
			}
			return false;
		}
		
		string toFullPath(string file) {
			// Path.Combine keeps an absolute file as it is, while a relative one is joined to the
			// base directory and normalized: "..\bin\r.dll" under "C:\cfg" gives "C:\bin\r.dll".
			string path = Path.Combine(_baseDirectory, file);
			return Path.GetFullPath(path);
		}

		/// <summary>
		/// 	Finds the test runner matching a specified name in the configuration
		/// 	file. The check is case-sensitive.
		/// </summary>
		/// <param name="name">
		/// 	The name of the requested test runner as specified in the
		///		configuration file.
		/// </param>
		/// <returns>
		/// 	The test runner element as specified in the configuration file,
		/// 	or null if none has the specified name.
		/// </returns>
		XmlElement findTestRunnerByName(string name) {
			foreach (XmlNode node in _testRunnersSection.SelectNodes("testRunner")) {
				XmlElement element = node as XmlElement;
				if (element != null) {
					XmlAttribute nameAttribute = element.Attributes["name"];
					if (nameAttribute != null && nameAttribute.Value == name) {
						return element;
					}
				}
			}
			return null;
		}

		private class TestRunnersContainer : System.ComponentModel.Container {
			private TestRunnersService _testRunnersService;
			public TestRunnersContainer(TestRunnersService testRunnersService) {
				_testRunnersService = testRunnersService;
			}
			/// <summary>
			/// Services are looked up on the owning TestRunnersService first, and the container's
			/// own services are used only when that lookup returns null.
			/// </summary>
			protected override object GetService(Type serviceType) {
				object service = _testRunnersService.GetService(serviceType);
				if (service == null) {
					service = base.GetService(serviceType);
				}
				return service;
			}
		}
	}
}
