/*
 * Registers test runners for a project: each reference whose path plus ".tdnet" names an existing
 * file is loaded as TestRunnerInfo and written under its own per-user registry key. All
 * registration happens in the constructor, and Dispose deletes the keys that were recorded. A
 * project that is not a VSProject registers nothing, and an error on one reference is traced
 * without stopping the others.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using AlneRio.Configuration;

namespace AlneRio.Services.TestRunner
{
	public class AutoRegisterFrameworks : IDisposable
	{
		public AutoRegisterFrameworks(Internal.Rothko.IRegistry registry, Internal.Rothko.IFileFacade fileFacade, EnvDTE.Project project, string assemblyPath) {
			this.registry = registry;
			this.fileFacade = fileFacade;
			VSLangProj.VSProject vsProject = project.Object as VSLangProj.VSProject;
			if (vsProject != null) {
				registerVSProject(vsProject);
			}
		}

		private void registerVSProject(VSLangProj.VSProject vsProject) {
			foreach (VSLangProj.Reference reference in vsProject.References) {
				try {
					var nunitTdnetFile = fileFacade.GetFile(reference.Path + ".tdnet");
					if (!nunitTdnetFile.Exists) {
						// Not a test framework.
						continue;
					}
					registerTestRunner(nunitTdnetFile, reference.Path, reference.Name, reference.Version);
				}
				catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}

		private void registerTestRunner(Internal.Rothko.IFileInfo tdnetFile, string path, string name, string version) {
			Trace.WriteLine("Registering: " + tdnetFile.FullName);

			// The framework is identified by the reference's name and version joined as "Name,
			// Version=...".
			string assemblyName = name + ", Version=" + version;
			TargetFrameworkInfo frameworkInfo = new TargetFrameworkInfo(assemblyName);
			TestRunnerInfo testRunnerInfo = TestRunnerInfo.Load(tdnetFile, frameworkInfo);

			string keyName = tdnetFile.Name;
			string subkeyName = @"Software\TortaTec\AlneRio.NET\TestRunners\" + keyName;

			using (var tdnetKey = registry.CurrentUser.CreateSubKey(subkeyName)) {
				TestRunnerInfo.Write(tdnetKey, testRunnerInfo);
				subkeys.Add(subkeyName);
			}
		}
		
		/// <summary>
		/// Deletes each recorded key tree; a failure is traced and the remaining keys are still
		/// deleted.
		/// </summary>
		public void Dispose () {
            foreach (string subkey in subkeys) {
				try {
					registry.CurrentUser.DeleteSubKeyTree(subkey);
				}
				catch (Exception ex) {
					Trace.WriteLine(ex);
				}
			}
		}

		readonly Internal.Rothko.IRegistry registry;
		readonly Internal.Rothko.IFileFacade fileFacade;
        readonly IList subkeys = new ArrayList();
	}
}
