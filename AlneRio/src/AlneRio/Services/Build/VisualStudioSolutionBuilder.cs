using System;
using System.Collections;
using System.Threading;

using EnvDTE;
using TortaTec.EnvDte;

namespace AlneRio.Services.Build {

	public class VisualStudioSolutionBuilder : ISolutionBuilder {

		DTE dte;
		Window window;
		UIHierarchy hierarchy;

		public VisualStudioSolutionBuilder(DTE dte) {
			this.dte = dte;
			this.window = this.dte.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
			this.hierarchy = (UIHierarchy)window.Object;
		}

		public bool BuildProjects(string[] projectItemNames, string solutionConfiguration, IDictionary properties, IDictionary targetPaths) {

			// The Solution Explorer selection is changed while building, and disposing this
			// restores it.
			using (UIHierarchyUtilities.RestoreSelectedItems restoreSelectedItems = new UIHierarchyUtilities.RestoreSelectedItems(hierarchy)) {
				string[] previouslyBuiltProjectItemNames = null;

				while (true) {
					// remove unrequired project items

					projectItemNames = findProjectItemNamesToBuild(projectItemNames);

					// return true if no projects to build

					if (projectItemNames.Length == 0) {
						System.Diagnostics.Trace.WriteLine("No projects require building.");
						return true;
					}

					// return true if no more projects were built
					// to prevent the possibility of an infinite loop

					if (previouslyBuiltProjectItemNames != null && projectItemNames.Length == previouslyBuiltProjectItemNames.Length) {
						System.Diagnostics.Trace.WriteLine("No more projects were built.");
						return true;
					}

					// build 'current project' or selected projects

					bool success;
					if (isEditingProject(projectItemNames)) {
						System.Diagnostics.Trace.WriteLine("Building current project.");
						success = build(true);
					}
					else {
						System.Diagnostics.Trace.WriteLine(string.Format("Building {0} projects.", projectItemNames.Length));
						success = buildProjectsUsingSolutionExplorer(projectItemNames, targetPaths, restoreSelectedItems);
					}

					if (!success) {
						// failed to build - no point trying again
						return false;
					}

					// Bug fix v11.0
					// With VS2012 ok to build a project (ie 'v4.0.3.1') before its dependencies
					// and the subsequent 'rebuild' will succeed however running the tests fail
					// as they try to reference the old (version-less) assemblies.  Fixed by
					// forcing a rebuild until nothing is built - crude but works.

					if (new Version(dte.Version) < new Version("11.0")) {
						// ok, building the project is good enough on VS2010 (v10)
						return true;
					}

					previouslyBuiltProjectItemNames = projectItemNames;
				}
			}
		}

		string[] findProjectItemNamesToBuild(string[] projectItemNames) {

			// filter out the projects that don't need to be built (VS2005 and later)

			ProjectUtilities projectUtilities = null;
			// Below version 8.0 there is no up-to-date check, so every project is kept.
			if (new Version(dte.Version) >= new Version("8.0")) {
				projectUtilities = new ProjectUtilities(dte);
			}

			ArrayList list = new ArrayList();
			foreach (string projectItemName in projectItemNames) {
				try {
					UIHierarchyItem item;
					EnvDTE.Project project = getProject(projectItemName, out item);
					if (projectUtilities == null || projectUtilities.IsBuildRequired(project)) {
						list.Add(projectItemName);
					}
					else {
						System.Diagnostics.Trace.WriteLine(projectItemName + " doesn't need building");
					}
				}
				catch (Exception ex) {
					// A project that cannot be resolved or checked is left out of the build, not
					// counted as a failure.
					System.Diagnostics.Trace.WriteLine(ex);
				}
			}

			return (string[])list.ToArray(typeof(string));
		}

		bool isEditingProject(string[] projectItemNames) {

			vsWindowType windowType = dte.ActiveWindow.Type;
			if (windowType != vsWindowType.vsWindowTypeDocument) {
				// we are not editing a project file at the moment
				return false;
			}

			if (projectItemNames.Length != 1) {
				// we either need zero (next build) or several projects
				return false;
			}

			string projectItemName = projectItemNames[0];
			
			UIHierarchyItem item;
			EnvDTE.Project project = getProject(projectItemName, out item);

			EnvDTE.Project selectedProject = ProjectUtils.SelectedProject(dte);
			if (selectedProject == null) {
				return false;
			}

			// Only one project, and it must be the selected project while a document is active,
			// for the build command alone to build it.
			return project == selectedProject;
		}

		bool buildProjectsUsingSolutionExplorer(string[] projectItemNames, IDictionary targetPaths, UIHierarchyUtilities.RestoreSelectedItems restoreSelectedItems) {

			string solutionName = (string)dte.Solution.Properties.Item("Name").Value;

			bool firstItem = true;
			foreach (string projectItemName in projectItemNames) {
				UIHierarchyItem item;
				EnvDTE.Project project = getProject(projectItemName, out item);
				string assemblyPath = ProjectUtils.GetAssemblyPath(project);
				// Records each project's assembly path by project name for the caller. targetPaths
				// must not be null here.
				targetPaths[project.Name] = assemblyPath;
				if (firstItem) {
					// The first item replaces the selection and the rest are toggled in, so
					// exactly the listed projects end up selected.
					item.Select(vsUISelectionType.vsUISelectionTypeSelect);
					firstItem = false;
				}
				else {
					item.Select(vsUISelectionType.vsUISelectionTypeToggle);
				}
			}

			// The build command works on the active window's selection, so Solution Explorer is
			// activated first. The previous window is remembered so it can be restored.
			if (dte.ActiveWindow != window) {
				restoreSelectedItems.ActiveWindow = dte.ActiveWindow;
				window.Activate();
			}

			bool result = build(true);

			if (!result) {
				// After a failed build, whatever window is active then is kept active when the
				// selection is restored.
				restoreSelectedItems.ActiveWindow = dte.ActiveWindow;
			}

			return result;
		}

		// NOTE: UIHierarchyItems.Item hangs in Visual C# 2010 "Expresss" presumably because
		//       it is confused by the parenthases or square brackets that can be in the name

		EnvDTE.Project getProject(string projectItemName, out UIHierarchyItem item) {
			item = UIHierarchyUtilities.GetProjectItem(hierarchy, projectItemName);
			return getProject(item);
		}

		static EnvDTE.Project getProject(UIHierarchyItem item) {

			// v9 and above
			EnvDTE.Project project = item.Object as EnvDTE.Project;
			if (project != null) {
				return project;
			}

			// v8 or below
			ProjectItem projectItem = (ProjectItem)item.Object;
			project = projectItem.SubProject;
			if (project != null) {
				return project;
			}

			throw new Exception("Couldn't find 'SubProject' in project item '" + projectItem.Name + "'");
		}

		bool build(bool waitForBuild) {
			SolutionBuild sb = dte.Solution.SolutionBuild;

			if (!buildCommand(waitForBuild)) {
				System.Diagnostics.Trace.WriteLine("Doing full solution build.");
				// If the build command is unavailable, the whole solution is built instead.
				sb.Build(waitForBuild);
			}

			// NOTE: There is no 'sb.Result' property - thanks MS!

			switch(sb.BuildState) {
				case vsBuildState.vsBuildStateDone:
					// A LastBuildInfo of 0 means no project failed to build.
					return sb.LastBuildInfo == 0;
				case vsBuildState.vsBuildStateInProgress:
					// this will only occur when building asynchronously
					return false;
                case vsBuildState.vsBuildStateNotStarted:
					// this shouldn't happen after 'sb.Build' has finished
					return false;
				default:
					return false;
			}
		}

		bool buildCommand(bool waitForBuild) {
			const string StandardCommandSet97 = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
			const int BuildCommandId = 892;
			Command cmd = dte.Commands.Item(StandardCommandSet97, BuildCommandId);
			if (!cmd.IsAvailable) {
				return false;
			}

			Object customIn = null;
			Object customOut = null;
			dte.Commands.Raise(cmd.Guid, cmd.ID, ref customIn, ref customOut);
			
			SolutionBuild sb = dte.Solution.SolutionBuild;
			if (waitForBuild) {
				// Polls every 50 ms with no timeout, so a build state stuck in progress blocks
				// this thread.
				while (sb.BuildState == vsBuildState.vsBuildStateInProgress) {
					// v8.0 bug fix - sometimes 'sb' returns 'vsBuildStateInProgress' even when done
					System.Threading.Thread.Sleep(50);
				}
			}

			return true;
		}
	}
}
