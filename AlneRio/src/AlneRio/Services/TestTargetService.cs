/*
 * Works out which tests to run from the user's context: the symbol at the caret in the active
 * document, the items selected in Solution Explorer, or the whole solution. Selections are
 * expanded into TestTarget objects by walking items and projects. ProjectVisitor walks solutions
 * and solution folders and raises ProjectVisited for each real project, and a ProjectCollector
 * subscribed to that event appends qualifying projects to a shared list. The public Find methods
 * record their last non-null result for FindLastTestTargets. The DTE comes from the site, so Site
 * must be assigned first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using EnvDTE;
using TortaTec.EnvDte;
using TortaTec.Xml.Documentation;

namespace AlneRio.Services {
	
	/// <summary>
	/// Summary description for TestTargetService.
	/// </summary>
	public class TestTargetService : Component {
		const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
		DTE dte;
		TestTarget[] lastTargets;
		
		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null) {
					dte = (DTE)GetService(typeof(EnvDTE.DTE));
				}
			}
		}

		public virtual TestTarget[] FindTestTargets(vsWindowType windowType) {
			TestTarget[] testTargets = findTestTargets(dte, windowType);
			setLastTestTargets(testTargets);
			return testTargets;
		}

		public TestTarget[] FindSolutionTestTargets() {
			TestTarget[] testTargets = findSolutionTestTargets(dte);
			setLastTestTargets(testTargets);
			return testTargets;
		}
		
		void setLastTestTargets(TestTarget[] testTargets) {
			// A null result, such as when there is no active document, leaves the previous targets
			// in place.
			if (testTargets != null) {
				this.lastTargets = testTargets;
			}
		}

		public TestTarget[] FindLastTestTargets() {
			return lastTargets;
		}
		
		public bool IsTargetProjectOfKind(string projectKind) {
			vsWindowType windowType = dte.ActiveWindow.Type;
			switch (windowType) {
				case vsWindowType.vsWindowTypeDocument:
					return isActiveDocumentProjectOfKind(dte, projectKind);
				default:
					return isActiveSolutionProjectOfKind(dte, projectKind);
			}
		}
		
		static bool isActiveSolutionProjectOfKind(DTE dte, string projectKind) {
			// Every selected project must match, and an empty selection counts as a match.
			foreach (Project project in (ICollection)dte.ActiveSolutionProjects) {
				if (project.Kind != projectKind) {
					return false;
				}
			}
			return true;
		}
		
		static bool isActiveDocumentProjectOfKind(DTE dte, string projectKind) {
			Document activeDocument = DocumentUtilities.FindActiveDocument(dte);
			if (activeDocument == null) {
				return false;
			}
			ProjectItem projectItem = activeDocument.ProjectItem;
			if (projectItem == null) {
				return false;
			}
			Project project = projectItem.ContainingProject;
			if (project == null) {
				return false;
			}
			return project.Kind == projectKind;
		}

		static TestTarget[] findTestTargets(DTE dte, vsWindowType windowType) {
			switch (windowType) {
				case vsWindowType.vsWindowTypeDocument:
					return findDocumentTestTargets(dte);
				default:
					return findSolutionExplorerTestTargets(dte);
			}
		}
		
		static TestTarget[] findDocumentTestTargets(DTE dte) {
			Document activeDocument = DocumentUtilities.FindActiveDocument(dte);
			if (activeDocument == null) {
				return null;
			}
			TestTarget testTarget = findDocumentTestTarget(activeDocument);
			if (testTarget == null) {
				return null;
			}
			return new TestTarget[] {testTarget};
		}

		static TestTarget findDocumentTestTarget(Document document) {
			TextDocument textDocument = (TextDocument)document.Object("TextDocument");
			if (textDocument == null) {
				return null;
			}
			ProjectItem projectItem = document.ProjectItem;
			if (projectItem == null) {
				return null;
			}
			TextPoint topPoint = tryGetSelectionTopPoint(textDocument);
			if (topPoint == null) {
				return null;
			}
			// The member name at the top of the selection is tried first, and the file code model
			// is consulted only when that gives no cref.
			string cref = TextPointUtilities.GetNameForMember(projectItem, topPoint);
			if (cref != null) {
				return new TestTarget(projectItem, cref);
			}
			
			// This might return a class, but for unit testing that's ok, since a class
			// can be a namespace root.
			FileCodeModel fileCodeModel = projectItem.FileCodeModel;
			if (fileCodeModel == null) {
				return null;
			}
			CodeElement codeElement = CodeElementUtilities.TryGetCodeElementAt(fileCodeModel, topPoint);
			if (codeElement == null) {
				return null;
			}
			cref = CodeElementUtilities.GetNameForMember(codeElement);
			if (cref == null) {
				return null;
			}
			return new TestTarget(codeElement, cref);
		}

		static TextPoint tryGetSelectionTopPoint(TextDocument textDocument) {
			try {
				return textDocument.Selection.TopPoint;
			} catch (System.Runtime.InteropServices.COMException) {
				return null;
			}
		}

		static TestTarget[] findSolutionTestTargets(DTE dte) {
			// Only the first top-level item of the Solution Explorer hierarchy, indexed from 1, is
			// passed on, and the walk starts from there.
			object[] items = new object[] {getUIHierarchy(dte).UIHierarchyItems.Item(1)};
			return findTestTargets(dte, items);
		}

		static TestTarget[] findSolutionExplorerTestTargets(DTE dte) {
			object[] items = (object[]) getUIHierarchy(dte).SelectedItems;
			return findTestTargets(dte, items);
		}

		static TestTarget[] findTestTargets(DTE dte, object[] items) {
			ArrayList testTargets = new ArrayList();
			// Each item is checked three ways. A project item is expanded by collectProjectItem,
			// and a project is collected through the visitor. A solution, or an item whose Object
			// is the item itself (which falls back to dte.Solution), is walked with
			// shouldBuildOnly set.
			foreach (UIHierarchyItem item in items) {
				ProjectItem projectItem = item.Object as ProjectItem;
				if (projectItem != null) {
					collectProjectItem(testTargets, projectItem);
				}
				Project project = item.Object as Project;
				if (project != null) {
					collectProjects(project, testTargets);
				} else {
					Solution solution = item.Object as Solution;
					if (solution == null && item.Object == item) {
						solution = dte.Solution;
					}
					if (solution != null) {
						//The collector will implicitly collect the target as a side effect of its construction.
						ProjectVisitor visitor = new ProjectVisitor();
						// Unlike explicitly selected projects, projects reached through the
						// solution are kept only when the active solution configuration builds
						// them.
						ProjectCollector collector = new ProjectCollector(testTargets, visitor, true);
						visitor.VisitSolution(solution);
					}
				}
			}
			return (TestTarget[])testTargets.ToArray(typeof(TestTarget));
		}

		static void collectProjectItem(ArrayList targetList, ProjectItem projectItem) {
			// Items of this kind are expanded into their children first, which go into a local
			// list so they can be merged.
			if (projectItem.Kind == "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}") {
				ArrayList localList = new ArrayList();
				foreach (ProjectItem childItem in projectItem.ProjectItems) {
					collectProjectItem(localList, childItem);
				}
				// If every child target shares one namespace, they collapse into a single "N:"
				// target; for example, T:A.B.C and T:A.B.D become N:A.B. Mixed namespaces, or no
				// children at all, keep the children as they are.
				string testTargetNamespace = consolidateTestTargetNamespace(localList);
				if (testTargetNamespace != null) {
					targetList.Add(new TestTarget(projectItem, "N:" + testTargetNamespace));
				} else {
					targetList.AddRange(localList);
				}
			} else {
				Project project = projectItem.Object as Project;
				if (project != null) {
					collectProjects(project, targetList);
				} else {
					// A plain item adds a target for its first class, and adds nothing when
					// FindCrefForFirstClass returns null.
					string cref = ProjectItemUtilities.FindCrefForFirstClass(projectItem);
					if (cref != null) {
						targetList.Add(new TestTarget(projectItem, cref));
					}
				}
			}
		}

		static string consolidateTestTargetNamespace(ICollection testTargets) {
			string namespaceName = null;
			// The first target's namespace becomes the reference, and any different one ends the
			// loop with null; an empty list also gives null.
			foreach (TestTarget testTarget in testTargets) {
				string cref = testTarget.Cref;
				string elementNamespaceName = getNamespaceFromCref(cref);
				if (namespaceName == null) {
					namespaceName = elementNamespaceName;
				} else if (elementNamespaceName != namespaceName) {
					return null; // stop collecting
				}
			}
			return namespaceName;
		}

		static string getNamespaceFromCref(string cref) {
			int lastDot = cref.LastIndexOf('.');
			// The two-character prefix such as "T:" is skipped, so "T:Foo.Bar.Baz" gives
			// "Foo.Bar"; a cref with no dot gives the empty string.
			if (lastDot == -1)
				return "";
			else
				return cref.Substring(2, lastDot - 2);
		}

		static void collectProjects(Project project, ArrayList targetList) {
			//The collector will implicitly collect the target as a side effect of its construction.
			ProjectVisitor visitor = new ProjectVisitor();
			// Passing false keeps every project reached from a selected project, whatever the
			// build configuration says.
			ProjectCollector collector = new ProjectCollector(targetList, visitor, false);
			visitor.VisitProject(project);
		}

		static UIHierarchy getUIHierarchy(DTE dte) {
			Window test = dte.Windows.Item(Constants.vsWindowKindSolutionExplorer);
			return (UIHierarchy)test.Object;
		}

		class ProjectCollector {
			ArrayList targetList;
			bool shouldBuildOnly;
			public ProjectCollector(ArrayList targetList, ProjectVisitor visitor, bool shouldBuildOnly) {
				this.targetList = targetList;
				this.shouldBuildOnly = shouldBuildOnly;
				// After construction, the visitor's event is the only reference that keeps this
				// collector reachable.
				visitor.ProjectVisited += 
					new ProjectVisitedEventHandler(ProjectVisited);
			}
		
			public void ProjectVisited(Project project) {
				//Don't collect wix projects since they are not unit testable
				if (project.Kind == "{930c7802-8a8c-48f9-8165-68863bccd9dd}") {
					System.Diagnostics.Trace.WriteLine("Not visiting WiX project: " + project.Name);
					return;
				}
				// Projects with no assembly path are skipped before the build check.
				string primaryOutput = ProjectUtils.GetAssemblyPath(project);
				if (primaryOutput == null) {
					return;
				}
				// With shouldBuildOnly set, a project left out of the active solution
				// configuration is skipped.
				if (shouldBuildOnly && !shouldBuild(project)) {
					return;
				}
				targetList.Add(new TestTarget(project));
			}
		
			bool shouldBuild(Project project) {
				try {
					//Don't search the solution folder projects
					if (project.Kind == PROJECT_KIND_SOLUTION_FOLDER) {
						return false;
					}
					string projectUniqueName = project.UniqueName;
					// The project's context in the active solution configuration is looked up by
					// its unique name. Any failure during the lookup is traced and treated as not
					// building.
					SolutionContext solutionContext = 
						project.DTE.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts.Item(projectUniqueName);
					return solutionContext.ShouldBuild;
				} catch (Exception ex) {
					System.Diagnostics.Trace.WriteLine(ex);
					return false;
				}
			}
		}

		class ProjectVisitor {
			public void VisitSolution(Solution solution) {
				int projectCount = solution.Count;
				for (int i = 0; i < projectCount; i++) {
					try {
						// Solution.Item is 1-based, hence i + 1; a project that throws is traced
						// and the loop moves on to the next one.
						Project project = solution.Item(i + 1);
						if (project != null) {
							VisitProject(project);
						}
					} catch (Exception ex) {
						System.Diagnostics.Trace.WriteLine(ex);
						continue;
					}
				}			
			}

			public void VisitSelectedItems(SelectedItems selectedItems) {
				foreach (SelectedItem selectedItem in selectedItems) {
					VisitSelectedItem(selectedItem);
				}
			}
			
			public void VisitSelectedItem(SelectedItem selectedItem) {
				Project project = selectedItem.Project;
				if (project != null) {
					VisitProject(project);
				}
			}
			
			public void VisitProject(Project project) {
				// Solution folders are not reported themselves. Their items that wrap a Project
				// are visited recursively, so nested folders are walked to any depth.
				if (project.Kind == PROJECT_KIND_SOLUTION_FOLDER) {
					VisitSolutionFolder(project);
				} else {
					OnProjectVisited(project);
				}
			}
		
			public void VisitSolutionFolder(Project project) {
				VisitProjectItems(project.ProjectItems);
			}
			
			public void VisitProjectItems(ProjectItems projectItems) {
				foreach (ProjectItem projectItem in projectItems) {
					VisitProjectItem(projectItem);
				}
			}
			
			/// <summary>
			/// Items that do not wrap a Project are ignored.
			/// </summary>
			public void VisitProjectItem(ProjectItem projectItem) {
				Project project = projectItem.Object as Project;
				if (project != null) {
					VisitProject(project);
				}
			}
		
			protected void OnProjectVisited(Project project) {
				if (ProjectVisited != null) {
					ProjectVisited(project);
				}
			}
			
			public event ProjectVisitedEventHandler ProjectVisited;
		}
		
		delegate void ProjectVisitedEventHandler(Project project);
	}
}
