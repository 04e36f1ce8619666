/*
 * Turns the profiler setting in the environment variables on or off, depending on whether a
 * project references a typemock assembly. DynamicallyDisable does nothing when
 * TypeMockUtilities.Find returns null. It also leaves the variables untouched when the reference
 * check gives Unknown.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.Win32;
using EnvDTE;
using VSLangProj;

namespace AlneRio.Services {
	
	public class TypeMockService : Component {
		
		public virtual void DynamicallyDisable(StringDictionary environmentVariables, Project project, IWarningListener warningListener) {
			TypeMockUtilities typeMockUtilities = TypeMockUtilities.Find(warningListener);
			if (typeMockUtilities == null) {
				return;
			}
			switch (ReferencesTypeMock(project)) {
				case References.No:
					TypeMockUtilities.EnableProfiler(environmentVariables, false);
					break;
				case References.Yes:
					TypeMockUtilities.EnableProfiler(environmentVariables, true);
					break;
				case References.Unknown:
					break;
			}
		}
		
		public enum References {
			Unknown,
			No,
			Yes
		}
				
		public virtual References ReferencesTypeMock(Project project) {
			// Only projects that expose a VSProject object can be inspected; any other project
			// gives Unknown.
			VSLangProj.VSProject vsProject = project.Object as VSLangProj.VSProject;
			if (vsProject == null) {
				System.Diagnostics.Trace.WriteLine(project.Name + " doesn't have Object of type VSProject.");
				return References.Unknown;
			}
			foreach (VSLangProj.Reference reference in vsProject.References) {
				if (isTypemockAssembly(reference)) {
					return References.Yes;
				}
			}
			return References.No;
		}
		
		static bool isTypemockAssembly(VSLangProj.Reference reference) {
			string baseAssemblyName = reference.Name;
			if (baseAssemblyName != null) {
				// The first dot-separated segment of the name is compared case-insensitively, so
				// "TypeMock.ArrangeActAssert" matches. If it does not match, a ".tmock" file next
				// to the reference's path also counts.
				string baseAssemblyShortName = baseAssemblyName.Split('.')[0];
				if (baseAssemblyShortName.ToLower() == "typemock") {
					return true;
				}
			}
			string path = reference.Path;
			if (path != null) {
				string tMockFilePath = path + ".tmock";
				if (File.Exists(tMockFilePath)) {
					return true;
				}
			}
			return false;
		}

		class File {
			/// <summary>
			/// This nested File hides System.IO.File inside the service, so the check above goes
			/// through this assignable delegate, which code in the same assembly can replace.
			/// </summary>
			internal static Func<string, bool> Exists = (string path) => System.IO.File.Exists(path);

			internal delegate TResult Func<in T, out TResult>(T arg);
		}
	}
}
