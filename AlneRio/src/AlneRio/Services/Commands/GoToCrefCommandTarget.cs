/*
 * Implements a command that navigates to the code element named by a cref string passed in
 * VariantIn. The element is looked up first by the full cref; if that fails and the cref has no
 * parameter list, it is looked up again with the extra false argument. The matching file is then
 * opened, and the caret is placed at the element's navigate point, centred in the view. A null or
 * empty cref only writes a trace line, while an unresolved cref throws ApplicationException naming
 * the cref and the solution.
 */
namespace AlneRio.Services.Commands {
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using EnvDTE;
	using TortaTec.Xml.Documentation;
	using Process = System.Diagnostics.Process;

	public class GoToCrefCommandTarget : Component, IDTCommandTarget {
		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) {
			handled = true;

			DTE dte = (DTE) GetService(typeof(DTE));

			string cref = VariantIn as string;
			if (cref == null || cref.Length == 0) {
				Trace.WriteLine("No cref was passed.");
				return;
			}

			CodeElement codeElement = findCodeElement(dte, cref);
			if (codeElement == null) {
				string solutionName = System.IO.Path.GetFileNameWithoutExtension(dte.Solution.FileName);

				string message = string.Format("Couldn't find cref '{0}' in '{1}' solution.",
					cref, solutionName);

				throw new ApplicationException(message);
			}
			
			ProjectItem projectItem = codeElement.ProjectItem;
			projectItem.Open(EnvDTE.Constants.vsViewKindCode);

			// ProjectItem.Document is available only for an open item, so this must follow Open.
			TextDocument textDocument = (TextDocument) projectItem.Document.Object(@"TextDocument");

			TextPoint displayPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartNavigate);

			// false moves the caret without extending the selection.
			textDocument.Selection.MoveToPoint(displayPoint, false);
			displayPoint.TryToShow(vsPaneShowHow.vsPaneShowCentered, Missing.Value);
		}

		private static CodeElement findCodeElement(DTE dte, string cref) {
			// is crefString non-overloaded type?
			CodeElement codeElement = CodeElementUtilities.FindCodeElement(dte, cref);
			if (codeElement != null) {
				return codeElement;
			}

			// is crefString method without overloaded params?
			if (!hasParameters(cref)) {
				codeElement = CodeElementUtilities.FindCodeElement(dte, cref, false);
				if (codeElement != null) {
					return codeElement;
				}
			}

			return null;
		}

		private static bool hasParameters(string cref) {
			XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);
			return xmlName.Parameters != null;
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption, ref object CommandText) {
			StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}
	}
}
