/*
 * Builds the projects that contain a set of test targets, using the active solution configuration.
 * The component takes the DTE from its site when it is sited and reduces the targets to a sorted
 * list of project item names with no duplicates. That list goes to one of two builders: a Visual
 * Studio builder created once and reused, or an MSBuild builder created by reflection for each
 * call that supplies global properties. IsBuilding is true only while BuildTestTargets is running.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;

using EnvDTE;
using TortaTec.EnvDte;

namespace AlneRio.Services.Build {
	public class SolutionBuilderService : Component {

		DTE dte;
		VisualStudioSolutionBuilder cachedVisualStudioSolutionBuilder;
        bool isBuilding = false;

		public override ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null) {
					this.dte = (DTE)GetService(typeof(DTE));
				}
			}
		}

		VisualStudioSolutionBuilder VisualStudioSolutionBuilder {
			get {
				if (cachedVisualStudioSolutionBuilder == null) {
					cachedVisualStudioSolutionBuilder = new VisualStudioSolutionBuilder(dte);
				}
				return cachedVisualStudioSolutionBuilder;
			}
		}

		public virtual bool BuildTestTargets(TestTarget[] testTargets, IDictionary buildGlobalProperties, IDictionary targetPaths) {
			try {
				this.isBuilding = true;
				// A null target list counts as a successful build, and the finally block still
				// clears isBuilding.
				if (testTargets == null) {
					return true;
				}
				string[] projectItemNames = toProjectItemNames(testTargets);
				string solutionConfiguration = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
				return buildProjects(projectItemNames, solutionConfiguration, buildGlobalProperties, targetPaths);
			}
			finally {
				this.isBuilding = false;
			}
		}

		public bool IsBuilding {
			get {
				return this.isBuilding;
			}
		}

		/// <summary>
		/// Targets that have a URL are skipped. The rest are keyed by project item name, so two
		/// targets in one project give one entry. The sort uses the default culture-aware string
		/// comparer.
		/// </summary>
		static string[] toProjectItemNames(TestTarget[] testTargets) {
			IDictionary map = new Hashtable();
			foreach (TestTarget testTarget in testTargets) {
				if (testTarget.FindUrl() != null) {
					continue;
				}
				EnvDTE.Project project = testTarget.GetParentProject();
				string projectItemName = ProjectUtils.ToProjectItemName(project);
				map[projectItemName] = project;
			}

			// NOTE: we need to sort in order to make behaviour / testing deterministic
			ArrayList list = new ArrayList(map.Keys);
			list.Sort();
			return (string[])list.ToArray(typeof(string));
		}

		bool buildProjects(string[] projectItemNames, string solutionConfiguration, IDictionary properties, IDictionary targetPaths) {
			// NOTE: if CustomProperties is specified then we must
			//       use the MSBuild pipeline instead of the cached VS
			ISolutionBuilder solutionBuilder;
			if (properties != null) {
				solutionBuilder = MSBuildSolutionBuilderUtilities.Create(dte, this.OutputWindowPane, this.TaskItems);
			}
			else {
				solutionBuilder = this.VisualStudioSolutionBuilder;
			}
			return solutionBuilder.BuildProjects(projectItemNames, solutionConfiguration, properties, targetPaths);
		}

		EnvDTE.OutputWindowPane OutputWindowPane {
			get {
				Window w = dte.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}");
				OutputWindow outputWindow = (OutputWindow)w.Object;
				const string BuildPaneName = "Build";
				// OutputWindowPanes.Item throws when no pane has this name, so the catch creates
				// the Build pane the first time it is needed.
				try {
					return outputWindow.OutputWindowPanes.Item(BuildPaneName);
				}
				catch {
					return outputWindow.OutputWindowPanes.Add(BuildPaneName);
				}
			}
		}

		EnvDTE.TaskItems TaskItems {
			get {
				Window w = dte.Windows.Item("{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}");
				TaskList taskList = (TaskList)w.Object;
				return taskList.TaskItems;
			}
		}
	}
}
