/*
 * Names what a test run applies to: a whole project, a project item with a cref, or a code element
 * with a cref, and each public constructor sets one of the three. GetParentProject maps any of
 * them to a project, which GetAssemblyPath and FindUrl both use.
 */
using System;
using EnvDTE;
using TortaTec.EnvDte;

namespace AlneRio.Services {

	public class TestTarget {
		Project project;
		ProjectItem projectItem;
		CodeElement codeElement;
		string cref;

		TestTarget() {
		}

		public TestTarget(Project project) {
			this.project = project;
		}

		public TestTarget(ProjectItem projectItem, string cref) {
			this.projectItem = projectItem;
			this.cref = cref;
		}

		public TestTarget(CodeElement codeElement, string cref) {
			this.codeElement = codeElement;
			this.cref = cref;
		}

		public Project Project {
			get {
				return project;
			}
		}

		public virtual ProjectItem ProjectItem {
			get {
				return projectItem;
			}
		}

		public virtual CodeElement CodeElement {
			get {
				return codeElement;
			}
		}

		public virtual string Cref {
			get {
				return cref;
			}
		}

		public virtual string GetAssemblyPath() {
			Project parentProject = GetParentProject();
			if (parentProject == null) {
				throw new ApplicationException("Couldn't find parent project");
			}
			return ProjectUtils.GetAssemblyPath(parentProject);
		}

		public virtual string FindUrl() {
			try {
				Project parentProject = GetParentProject();
				if (parentProject == null) {
					throw new ApplicationException("Couldn't find parent project");
				}
				return findUrl(parentProject);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return null;
			}
		}

		public virtual Project GetParentProject() {
			// Checked in the order project, project item, code element; a target with none of them
			// set gives null.
			if (project != null) {
				return project;
			}
			if (projectItem != null) {
				return projectItem.ContainingProject;
			}
			if (codeElement != null) {
				ProjectItem parentItem = codeElement.ProjectItem;
				return parentItem.ContainingProject;
			}
			return null;
		}

		static string findUrl(Project project) {
			// BrowseURL is read only for projects of this one kind; every other kind gives null.
			if (project.Kind != "{E24C65DC-7377-472b-9ABA-BC803B73C61A}") {
				return null;
			}
			Property browseUrlProperty = project.Properties.Item("BrowseURL");
			if (browseUrlProperty == null) {
				return null;
			}
			return (string)browseUrlProperty.Value;
		}
	}
}
