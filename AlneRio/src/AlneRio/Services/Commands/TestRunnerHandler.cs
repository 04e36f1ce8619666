/*
 * Turns a configuration section into a test-runner command and implements that command.
 * TestRunnerHandler reads an optional testRunner name and two boolean flags from the section
 * element into a TestRunnerTarget. When run, the target gets VSTestRunner from its site and starts
 * it with that name and context. QueryStatus and Available consult TestRunnersService and
 * TestTargetService to hide or disable the command.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Xml;

using EnvDTE;
using AlneRio.TestRunner.Framework;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using TortaTec.ManagedAddIns;

namespace AlneRio.Services.Commands {

    public class TestRunnerHandler : IConfigurationSectionHandler {

        public object Create(object parent, object configContext, XmlNode section) {

			// The section must be an element; any other node type makes this cast throw.
			XmlElement element = (XmlElement)section;

			string testRunnerName = null;
			XmlAttribute testRunner = element.Attributes["testRunner"];
			if (testRunner != null) {
				testRunnerName = testRunner.Value;
			}

			TestRunnerTargetContext targetContext = TestRunnerTargetContext.Default;

			// GetAttribute returns an empty string for a missing attribute, hence the length test.
			// Boolean.Parse accepts only true or false in any letter case and throws on anything
			// else. When both flags are true, runSolutionTargets wins because it is applied last.
			string runLastTargets = element.GetAttribute("runLastTargets");
			if (runLastTargets != null && runLastTargets.Length > 0) {
				if (Boolean.Parse(runLastTargets)) targetContext = TestRunnerTargetContext.RunLastTargets;
			}

			string runSolutionTargets = element.GetAttribute("runSolutionTargets");
			if (runSolutionTargets != null && runSolutionTargets.Length > 0) {
				if (Boolean.Parse(runSolutionTargets)) targetContext = TestRunnerTargetContext.RunSolutionTargets;
			}

			return new TestRunnerTarget(testRunnerName, targetContext);
        }
    }

	public class TestRunnerTarget : Component, IDTCommandTarget, IDynamicCommand {

		string testRunnerName;
		TestRunnerTargetContext targetContext;

		public TestRunnerTarget(string testRunner, TestRunnerTargetContext targetContext) {
			this.testRunnerName = testRunner;
			this.targetContext = targetContext;
		}

        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) {
			VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
			testRunner.Start(testRunnerName, targetContext);
			handled = true;
        }

        /// <summary>
        /// An unavailable command is hidden. It is shown but disabled while tests are running, and
        /// also for RunLastTargets when there are no last targets. Otherwise it is enabled.
        /// </summary>
        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText) {
			if (!Available) {
				StatusOption = vsCommandStatus.vsCommandStatusInvisible | vsCommandStatus.vsCommandStatusUnsupported;
				return;
			}
			VSTestRunner testRunner = (VSTestRunner)GetService(typeof(VSTestRunner));
			if (!testRunner.IsTesting) {
				if (targetContext == TestRunnerTargetContext.RunLastTargets) {
					// Disable the command if we cannot find the last test targets.
					TestTargetService testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
					if (testTargetService.FindLastTestTargets() == null) {
						StatusOption = vsCommandStatus.vsCommandStatusSupported;
						return;
					}
				}
				StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
			}
			else {
				StatusOption = vsCommandStatus.vsCommandStatusSupported;
			}
        }
		
		/// <summary>
		/// A null name means the default runner and counts as available, while an unknown name is
		/// unavailable. A runner that does not implement IDynamicTestRunner is always available. A
		/// dynamic runner whose Available throws is logged and treated as unavailable.
		/// </summary>
		public bool Available {
			get {
				TestRunnersService testRunners = (TestRunnersService)GetService(typeof(TestRunnersService));
				if (testRunners == null) {
					Trace.WriteLine("Couldn't find 'TestRunnersService'");
					return false;
				}
				if (testRunnerName == null) {
					// default test runner
					return true;
				}
				ITestRunner testRunner = testRunners.GetTestRunner(testRunnerName);
				if (testRunner == null) {
					return false;
				}
				IDynamicTestRunner dynamicTestRunner = testRunner as IDynamicTestRunner;
				if (dynamicTestRunner == null) {
					return true;
				}
				try {
					return dynamicTestRunner.Available;
				}
				catch (Exception ex) {
					Trace.WriteLine(ex);
					return false;
				}
			}
		}
    }
}
