/*
 * Finds the cref name of the first class in a project item. Items that implement IHasCref supply
 * the name directly. Otherwise the item's code model is walked through nested namespaces, classes
 * are collected in order, and the first one is named with CodeElementUtilities.
 */
namespace AlneRio.Services {
	using System.Collections;
	using EnvDTE;
	using TortaTec.Xml.Documentation;

	public class ProjectItemUtilities {
		public interface IHasCref {
			string Cref { get; }
		}

		public static string FindCrefForFirstClass(ProjectItem projectItem) {
			if (projectItem is IHasCref) {
				return ((IHasCref)projectItem).Cref;
			}

			FileCodeModel fileCodeModel = projectItem.FileCodeModel;
			if (fileCodeModel == null) {
				// Items without a code model, such as non-code files, give null.
				return null;
			}

			projectItem.Open("{00000000-0000-0000-0000-000000000000}");

			CodeElement firstClass = findFirstClass(fileCodeModel.CodeElements);
			if (firstClass == null) {
				return null;
			}

			return CodeElementUtilities.GetNameForMember(firstClass);
		}

		private static CodeElement findFirstClass(CodeElements codeElements) {
			IList codeClassList = new ArrayList();
			CodeClassVisitor visitor = new CodeClassVisitor(codeClassList);
			visitor.VisitCodeElements(codeElements);
			if (codeClassList.Count == 0)
				return null;
			return (CodeElement)codeClassList[0];
		}

		private class CodeClassVisitor {
			public CodeClassVisitor(IList codeClassList) {
				this.codeClassList = codeClassList;
			}

			public void VisitCodeElements(CodeElements codeElements) {
				// Recurses only into namespaces, so classes nested inside other classes are never
				// collected. Classes come in code-model order, so the first one may sit inside a
				// namespace that appears earlier.
				foreach (CodeElement codeElement in codeElements) {
					if (codeElement is CodeNamespace) {
						CodeNamespace memberNS = (CodeNamespace)codeElement;
						VisitCodeElements(memberNS.Members);
					} else if (codeElement is CodeClass) {
						codeClassList.Add(codeElement);
					}
				}
			}

			private IList codeClassList;
		}
	}
}
