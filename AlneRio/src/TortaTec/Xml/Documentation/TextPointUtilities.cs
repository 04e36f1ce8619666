/*
 * Builds an XML documentation member ID ("T:", "P:" or "M:" plus a dotted name) for the code at a
 * text point in an F# file of a Visual Studio project. GetNameForMember accepts only physical .fs
 * files; getNameForMemberFSharp then takes the module name from the first module declaration, or
 * else from the file name, and uses isBetweenMembers and findMemberName to choose the ID kind.
 * Each helper searches the editor buffer with EnvDTE FindPattern, then runs the same pattern
 * through .NET Regex on the found text to read its groups.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace TortaTec.Xml.Documentation {
	public class TextPointUtilities {

		public static string GetNameForMember(EnvDTE.ProjectItem projectItem, EnvDTE.TextPoint textPoint) {

			// The Kind is compared as a GUID, so its letter case and braces don't matter.
			if (!IsPhysicalFile(projectItem))
				return null;

			string filename = projectItem.FileNames[0];
			if (filename == null)
				return null;

			// The extension is lowercased first, so ".FS" also counts; any other extension gives
			// null.
			switch (System.IO.Path.GetExtension(filename).ToLowerInvariant()) {
				case ".fs":
					return getNameForMemberFSharp(projectItem, textPoint);
				default:
					return null;
			}		
		}

		private static bool IsPhysicalFile(EnvDTE.ProjectItem projectItem) {
			return new Guid(projectItem.Kind) == new Guid(EnvDTE.Constants.vsProjectItemKindPhysicalFile);
		}

		static string getNameForMemberFSharp(EnvDTE.ProjectItem projectItem, EnvDTE.TextPoint textPoint) {
			string modulename = findModuleName(textPoint);
			if (modulename == null)
				modulename = System.IO.Path.GetFileNameWithoutExtension(projectItem.Name);

			// If the point's line and the indented lines after it are blank, the point lies
			// between members and the ID names the module itself.
			if (isBetweenMembers(textPoint))
				return "T:" + modulename;

			string memberType;
			string memberName;
			string parameters;
			findMemberName(textPoint, out memberType, out memberName, out parameters);
				
			// A let with nothing between its name and "=" is a value: in module M, "let x = 1"
			// gives "P:M.x", while "let f a = a" gives "M:M.f".
			switch (memberType) {
				case "let":
					if (parameters == "")
						return "P:" + modulename + "." + memberName;
					return "M:" + modulename + "." + memberName;
				case "type":
					return "T:" + modulename + "." + memberName;
				default:
					if (memberType != null) {
						throw new System.Exception("Unknown member type '" + memberType + "'");
					}
					// A null memberType means no let or type line was found above the point.
					return "T:" + modulename;
			}
		}

		static void findMemberName(EnvDTE.TextPoint textPoint, out string memberType, out string memberName, out string parameters) {
			EnvDTE.EditPoint findPoint = textPoint.CreateEditPoint();
			findPoint.EndOfLine();
			EnvDTE.EditPoint endFind = null;
			EnvDTE.TextRanges tagged = null;
			// Searched backwards from the end of the point's line; group 4 is the name, and group
			// 7 is the text before "=", read as parameters.
			const string findPattern = @"^(let|type)[ \t]+((rec|mutable|public|internal|private)[ \t]+)*(([a-zA-Z0-9_']+)|(``[^\n\t`]+``))([^=]*)[=]";
			// On a match, findPoint moves to its start and endFind to its end, so GetText returns
			// just the matched text.
			bool foundPattern = findPoint.FindPattern(findPattern, (int)(EnvDTE.vsFindOptions.vsFindOptionsBackwards | EnvDTE.vsFindOptions.vsFindOptionsRegularExpression), ref endFind, ref tagged);
			if (!foundPattern) {
				memberType = null;
				memberName = null;
				parameters = null;
				return;
			}

			string foundText = findPoint.GetText(endFind);
			// The editor search only finds the text; matching it again is what exposes the groups.
			Match match = Regex.Match(foundText, findPattern);
			memberType = match.Groups[1].Value;

			// Trimming backticks turns ``my name`` into my name.
			memberName = match.Groups[4].Value.Trim('`');
			parameters = match.Groups[7].Value.Trim();
		}

		static bool isBetweenMembers(EnvDTE.TextPoint textPoint) {
			EnvDTE.EditPoint findPoint = textPoint.CreateEditPoint();
			findPoint.EndOfLine();
			EnvDTE.EditPoint endFind = null;
			EnvDTE.TextRanges tagged = null;
			// Finds the next line that starts with a non-blank character; with none, the span runs
			// to the end of the document.
			const string findPattern = @"^[^ \t]";
			bool foundPattern = findPoint.FindPattern(findPattern, (int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression, ref endFind, ref tagged);
			if (!foundPattern) {
				findPoint.EndOfDocument();
			}
			EnvDTE.EditPoint start = textPoint.CreateEditPoint();
			start.StartOfLine();
			// The text from the start of the point's line up to that next unindented line.
			string text = start.GetText(findPoint);
			text = text.Trim();
			if ("" == text)
				return true;
			return false;
		}

		static string findModuleName(EnvDTE.TextPoint textPoint) {
			// The search starts at the document start, so the first module declaration wins.
			EnvDTE.EditPoint findPoint = textPoint.Parent.StartPoint.CreateEditPoint();
			EnvDTE.EditPoint endFind = null;
			EnvDTE.TextRanges tagged = null;
			const string findPattern = @"^module[ \t]+((([a-zA-Z0-9_']+)|(``[^\n\t`]+``)|([.]))+)";
			bool foundPattern = findPoint.FindPattern(findPattern, (int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression, ref endFind, ref tagged);
			if (!foundPattern) {
				return null;
			}
			string foundText = findPoint.GetText(endFind);
			Match match = Regex.Match(foundText, findPattern);
			// Dotted names are kept and backtick quotes dropped, so "module ``My Mod``.Sub" gives
			// "My Mod.Sub".
			string str = match.Groups[1].Value.Replace("``", "");
			return str;
		}

	}
}
