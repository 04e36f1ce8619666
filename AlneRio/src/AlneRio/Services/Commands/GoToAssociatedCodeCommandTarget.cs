/*
 * Implements a command that jumps between a source file and its test file by file name. The active
 * document's name becomes a set of candidate names, made by stripping a recognised fixture suffix
 * or by appending each suffix. Open documents are searched first; if none match, SearchVisitor
 * searches every physical file in the solution. When several files match, those in the same
 * project-relative folder as the active document are preferred, if there are any. If nothing
 * matches, a highlighted status bar message either lists the naming rule or reports that no code
 * file was found.
 */
namespace AlneRio.Services.Commands {
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using EnvDTE;
	using TortaTec.Xml.Documentation;
	using Process = System.Diagnostics.Process;

	public class GoToAssociatedCodeCommandTarget : Component, IDTCommandTarget {
		/// <summary>
		/// Suffixes are matched case-insensitively against the end of a file name without its
		/// extension. Their order also sets the order of the candidate names and of the list in the
		/// NoAssociatedTestFile message.
		/// </summary>
		public static string[] PossibleFixtureNames = new string[] {
			"Tests",
			"UnitTests",
			"Test",
			"Tester",
			"TestFixture",
			"Fixture",
			"Facts",
			"Theories",
			"Specs",
			"Spec",
			"Specification",
			"Should"
		};

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) {
			// Set first so the command counts as handled on every return path, including when no
			// document is active.
			handled = true;

			DTE dte = (DTE) GetService(typeof(DTE));

			Document activeDocument = DocumentUtilities.FindActiveDocument(dte);
			if (activeDocument == null) {
				return;
			}

			string name = Path.GetFileNameWithoutExtension(activeDocument.FullName);

			bool isTest;
			string[] targetNames = getTargetNames(name, out isTest);

			System.Collections.Generic.ICollection<Document> documents = DocumentUtilities.GetDocuments(dte);
			// Open documents are searched before the solution, so an already open file is reused.
			// Open documents match case-insensitively.
			Document[] targetDocuments = findDocumentsByName(documents, targetNames);
			if (targetDocuments.Length > 0) {
				if (targetDocuments.Length > 1) {
					// Filtering only narrows the list: if no candidate shares the active
					// document's folder, the full list is kept.
					Document[] filteredDocuments = filterByFolder(activeDocument, targetDocuments);
					if (filteredDocuments.Length > 0) {
						targetDocuments = filteredDocuments;
					}
				}

				// With several matches, only the first is activated, and the status bar says
				// another file may have been meant.
				targetDocuments[0].Activate();

				if (targetDocuments.Length > 1) {
					highlightStatus(dte.StatusBar, Messages.MultipleDocumentsFound());
				}

				return;
			}

			// Solution items must match a candidate name exactly, including case, unlike open
			// documents.
			ProjectItem[] targetProjectItems = findProjectItemsByName(dte.Solution, targetNames);
			if (targetProjectItems.Length > 0) {
				if (targetProjectItems.Length > 1) {
					ProjectItem[] filteredProjectItems = filterByFolder(activeDocument, targetProjectItems);
					if (filteredProjectItems.Length > 0) {
						targetProjectItems = filteredProjectItems;
					}
				}

				// Unlike the open-document branch, every matching project item is opened, not just
				// the first.
				foreach (ProjectItem projectItem in targetProjectItems) {
					tryOpen(projectItem);
				}

				if (targetProjectItems.Length > 1) {
					highlightStatus(dte.StatusBar, Messages.MultipleDocumentsFound());
				}

				return;
			}
			
			StatusBar statusBar = dte.StatusBar;
			statusBar.Clear();
			// isTest is true when the active name ended in a fixture suffix, so the missing file
			// is the code under test; otherwise the missing file is the test.
			string statusText = isTest ? Messages.NoAssociatedCodeFile() : Messages.NoAssociatedTestFile();
			highlightStatus(statusBar, statusText);
		}

		private static ProjectItem[] filterByFolder(Document activeDocument, ProjectItem[] projectItems) {
			ArrayList filteredProjectItems = new ArrayList();

			// Both the active document and each candidate must resolve to a folder. A candidate
			// whose folder is null is dropped, and a null active folder gives an empty result.
			string relativeFolderPath = findFolder(activeDocument.ProjectItem);
			if (relativeFolderPath != null) {
				foreach (ProjectItem projectItem in projectItems) {
					string found = findFolder(projectItem);
					if (found != null) {
						if (found == relativeFolderPath) {
							filteredProjectItems.Add(projectItem);
						}
					}
				}
			}

			return (ProjectItem[]) filteredProjectItems.ToArray(typeof(ProjectItem));
		}

		private static Document[] filterByFolder(Document activeDocument, Document[] documents) {
			ArrayList filteredDocuments = new ArrayList();

			string relativeFolderPath = findFolder(activeDocument.ProjectItem);
			if (relativeFolderPath != null) {
				foreach (Document document in documents) {
					string found = findFolder(document.ProjectItem);
					if (found != null) {
						if (found == relativeFolderPath) {
							filteredDocuments.Add(document);
						}
					}
				}
			}

			return (Document[]) filteredDocuments.ToArray(typeof(Document));
		}

		/// <summary>
		/// Returns the item's directory relative to its project's directory. For example,
		/// C:\P\Sub\A.cs in project C:\P\P.csproj gives "Sub". A file in the project root gives "".
		/// A file outside the project directory, or any exception during lookup, gives null.
		/// </summary>
		private static string findFolder(ProjectItem projectItem) {
            try
            {
                string directoryName = Path.GetDirectoryName(projectItem.get_FileNames(0));
                string containingProject = Path.GetDirectoryName(projectItem.ContainingProject.FullName);

                if (directoryName == containingProject)
                {
                    return "";
                }

                // Appending the separator stops a directory such as C:\P2 from counting as inside
                // project folder C:\P.
                string folderPrefix = containingProject + @"\";
                if (directoryName.StartsWith(folderPrefix))
                {
                    return directoryName.Substring(folderPrefix.Length);
                }

                return null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return null;
            }
		}

		private static void highlightStatus(StatusBar statusBar, string text) {
			statusBar.Text = text;
			statusBar.Highlight(true);
		}

		/// <summary>
		/// Failures are only traced, so one item that fails to open doesn't stop the rest from
		/// opening.
		/// </summary>
		private static void tryOpen(ProjectItem projectItem) {
			try {
				Window window = projectItem.Open(EnvDTE.Constants.vsViewKindCode);
				if (window != null) {
					window.Activate();
				}
			}
			catch (Exception ex) {
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Example: "FooTests" ends only with "Tests", so it yields "Foo" and sets isTest, then
		/// also "FooTestsTests", "FooTestsUnitTests" and so on. "Foo" matches no suffix and yields
		/// only "FooTests", "FooUnitTests" and the other appended names.
		/// </summary>
		private static string[] getTargetNames(string name, out bool isTest) {
			ArrayList names = new ArrayList();
			isTest = false;

			// source -> test
			foreach (string testName in PossibleFixtureNames) {
				// Both sides are lowered with the invariant culture, so "FooSPEC" is treated as
				// ending in "Spec".
				if (name.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(testName.ToLower(System.Globalization.CultureInfo.InvariantCulture))) {
					isTest = true;

					string name2 = name.Substring(0, name.Length - testName.Length);
					names.Add(name2);
				}
			}

			// test -> source
			foreach (string testName in PossibleFixtureNames) {
				string name3 = name + testName;
				names.Add(name3);
			}

			return (string[]) names.ToArray(typeof(string));
		}

		private static Document[] findDocumentsByName(System.Collections.Generic.ICollection<Document> documents, string[] names) {
			ArrayList foundDocuments = new ArrayList();

			foreach (Document document in documents) {
				string documentNameWithoutExt = Path.GetFileNameWithoutExtension(document.FullName);

				foreach (string name in names) {
                    if (documentNameWithoutExt.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals(name.ToLower(System.Globalization.CultureInfo.InvariantCulture))) {
						foundDocuments.Add(document);
					}
				}
			}

			return (Document[]) foundDocuments.ToArray(typeof(Document));
		}

		private static ProjectItem[] findProjectItemsByName(Solution solution, string[] names) {
			SearchVisitor searchVisitor = new SearchVisitor(names);
			searchVisitor.Visit(solution);
			return searchVisitor.FoundProjectItems;
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption, ref object CommandText) {
			StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}

		/// <summary>
		/// Status bar texts shown by Exec.
		/// </summary>
		public class Messages {
			public static string NoAssociatedTestFile() {
				return string.Format("Couldn't find associated test source file. Test file names must end with {0}.",
					join(PossibleFixtureNames));
			}

			public static string NoAssociatedCodeFile() {
				return "Couldn't find associated code under test source file.";
			}

			public static string MultipleDocumentsFound() {
				return "Multiple source files were found. If the wrong one was opened, please close it and try 'Go To Test/Code' again.";
			}

			/// <summary>
			/// Joins the names as quoted items, with " or " before the last one. {"A","B","C"}
			/// gives 'A', 'B' or 'C'; a single name gives 'A'; an empty array gives an empty
			/// string.
			/// </summary>
			private static string join(string[] names) {
				string buffer = "";
				for (int i = 0; i < names.Length; i++) {
					if (buffer != "") {
						buffer += i < names.Length - 1 ? ", " : " or ";
					}
					buffer = buffer + "'" + names[i] + "'";
				}
				return buffer;
			}
		}

		/// <summary>
		/// Walks the solution recursively and records physical files whose name, without extension,
		/// exactly equals a candidate. Solution folders are entered through their nested project
		/// and physical folders through their child items; other item kinds are ignored.
		/// </summary>
		private class SearchVisitor {
			private readonly string[] names;
			private readonly ArrayList foundProjectItemList = new ArrayList();

			public SearchVisitor(string[] names) {
				this.names = names;
			}

			public ProjectItem[] FoundProjectItems {
				get {
					return (ProjectItem[]) foundProjectItemList.ToArray(typeof(ProjectItem));
				}
			}

			public void Visit(Solution solution) {
				foreach (Project project in solution) {
					Visit(project);
				}
			}

			private void Visit(Project project) {
				Visit(project.ProjectItems);
			}

			private void Visit(ProjectItems projectItems) {
				// A null collection is skipped, which ends the recursion at items that have no
				// children.
				if (projectItems == null) {
					return;
				}

				foreach (ProjectItem projectItem in projectItems) {
					Visit(projectItem);
				}
			}

			private void Visit(ProjectItem projectItem) {
				switch (projectItem.Kind) {
					case Constants.vsProjectItemKindSolutionItems:
						VisitSolutionItems(projectItem);
						break;
					case Constants.vsProjectItemKindPhysicalFolder:
						VisitPhysicalFolder(projectItem);
						break;
					case Constants.vsProjectItemKindPhysicalFile:
						VisitPhysicalFile(projectItem);
						break;
				}
			}

			private void VisitPhysicalFile(ProjectItem projectItem) {
				string nameWithoutExt = Path.GetFileNameWithoutExtension(projectItem.Name);

				foreach (string name in names) {
					if (nameWithoutExt == name) {
						foundProjectItemList.Add(projectItem);
						// break records an item at most once even if several candidate names equal
						// it.
						break;
					}
				}
			}

			private void VisitPhysicalFolder(ProjectItem projectItem) {
				Visit(projectItem.ProjectItems);
			}

			private void VisitSolutionItems(ProjectItem projectItem) {
				// Only solution items whose Object is a Project are followed.
				Project project = projectItem.Object as Project;
				if (project != null) {
					Visit(project);
				}
			}
		}
	}
}
