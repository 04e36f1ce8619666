/*
 * Parses .NET and Mono stack trace lines and rewrites them into Visual Studio's "file(line,0): at
 * method" form. StackFrameParser builds two anchored regexes from the runtime's localized "at" and
 * "in file:line" phrases plus English, French, German, Danish and Mono variants. GetStackFrame
 * tries the regex with file information first. Provider reads the localized phrases once through
 * reflection, falls back to English, and caches the parser in a static field.
 */
namespace AlneRio.Services.TestRunner {
	using System;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Text.RegularExpressions;

	public class VSUtils {
		const string defaultWordAt = "at";
		const string defaultWordsInLine = "in {0}:line {1}";

		// french.
		const string frenchWordAt = "à";
		const string frenchWordsInLine = "dans {0}:ligne {1}";

		// german.
		const string germanWordAt = "bei";
		/// <summary>
		/// [.] is regex syntax, so a German frame must end with a literal period after the line
		/// number.
		/// </summary>
		const string germanWordsInLine = "in {0}:Zeile {1}[.]";

		// danish.
		const string danishWordAt = "ved";
		const string danishWordsInLine = "i {0}:linje {1}";

		// Mono's frames have no word for the line: "at N.C.M () [0x00001] in C.cs:12".
		const string monoWordsInLine = "in {0}:{1}";

		// cached provider.
		private static StackFrameParser provider;

		public class StackFrameParser {
			private readonly string wordAt;
			private readonly Regex frameWithFileInfoRegex;
			private readonly Regex frameWithoutFileInfoRegex;

			public StackFrameParser(string wordAt, string wordsInLine) {
				string wordsAt = wordAt;

				if (wordsAt != defaultWordAt) { // if not English, also add English version of "at"
					wordsAt += "|" + defaultWordAt;
				}

				// french.
				wordsAt += "|" + frenchWordAt;
				// german.
				wordsAt += "|" + germanWordAt;
				// danish.
				wordsAt += "|" + danishWordAt;

				// methodName takes the text after the word and a single space, and may not contain
				// a backslash. For example, "   at N.C.M()" gives methodName "N.C.M()".
				string expAt = string.Format(@"(\s*({0})) (?<methodName>[^\\]+)", wordsAt);

				this.frameWithoutFileInfoRegex = new Regex(@"^" + expAt + @"$");

				string inFileLineNumber = @"(" + wordsInLine + ")";
				if (wordsInLine != defaultWordsInLine) { // if not English, also add English version of "in {0}:line {1}"
					inFileLineNumber += @"|" + "(" + defaultWordsInLine + ")";
				}

				// french.
				inFileLineNumber += @"|" + "(" + frenchWordsInLine + ")";
				// german.
				inFileLineNumber += @"|" + "(" + germanWordsInLine + ")";
				// danish.
				inFileLineNumber += @"|" + "(" + danishWordsInLine + ")";
				// mono.
				inFileLineNumber += @"|" + "(" + monoWordsInLine + ")";

				// build regex
				inFileLineNumber = string.Format(inFileLineNumber, @"(?<fileName>.+)", @"(?<lineNumber>\d+)");

				string pattern = expAt + @" (" + inFileLineNumber + ")";

				this.frameWithFileInfoRegex = new Regex(@"^" + pattern + @"$");

				this.wordAt = wordAt;
			}

			public string GetVisualStudioStackFrame(string line) {
				bool fileExists;
				StackFrame stackFrame;

				return GetVisualStudioStackFrame(line, null, out fileExists, out stackFrame);
			}

			/// <summary>
			/// A line that isn't a frame is returned unchanged. If the frame's file exists, the
			/// result is "file(line,0): at method", with the file shortened against baseDirs when
			/// possible. Otherwise the result is just "at method" and the file information is
			/// dropped.
			/// </summary>
			public string GetVisualStudioStackFrame(string line, string[] baseDirs,
					out bool fileExists, out StackFrame stackFrame) {
				stackFrame = GetStackFrame(line);

				if (stackFrame == null) {
					fileExists = false;

					return line;
				}

				string file = stackFrame.FileName;

				if (file != null) {
					// File resolves to the nested File class, whose Exists delegate defaults to
					// System.IO.File.Exists.
					fileExists = File.Exists(file);

					if (fileExists) {
						if (baseDirs != null) {
							file = tryShortenFileName(baseDirs, file);
						}

						return formatStackFrame(stackFrame.MethodName, file, stackFrame.LineNumber);
					}
				}

				fileExists = false;

				return formatStackFrame(stackFrame.MethodName);
			}

			private string formatStackFrame(string methodName, string fileName, int lineNumber) {
				return string.Format("{2}({3},0): {0} {1}", wordAt, methodName, fileName, lineNumber);
			}

			private string formatStackFrame(string methodName) {
				return string.Format("{0} {1}", wordAt, methodName);
			}

			/// <summary>
			/// Compares case-insensitively against each base directory with a separator appended,
			/// and the first matching directory decides the result. For example, base C:\src and
			/// file C:\src\A\B.cs give A\B.cs, but only if no other base directory also contains
			/// A\B.cs; otherwise the full path is kept.
			/// </summary>
			private string tryShortenFileName(string[] baseDirs, string file) {
				foreach (string baseDir in baseDirs) {
					string workingBaseDir = baseDir;

					if (!workingBaseDir.EndsWith("" + Path.DirectorySeparatorChar)) {
						workingBaseDir += "" + Path.DirectorySeparatorChar;
					}

					if (file.ToLower(CultureInfo.InvariantCulture).StartsWith(workingBaseDir.ToLower(CultureInfo.InvariantCulture))) {
						string fileShorterThanBaseDir = file.Substring(workingBaseDir.Length);

						if (isUnique(baseDirs, fileShorterThanBaseDir)) {
							return fileShorterThanBaseDir;
						} else {
							break;
						}
					}
				}
				return file;
			}

			private static bool isUnique(string[] baseDirs, string path) {
				// Counts base directories that contain the relative path; zero or several both
				// count as not unique.
				int n = 0;
				foreach (string baseDir in baseDirs) {
					string testPath = Path.Combine(baseDir, path);
					if (File.Exists(testPath))
						n++;
				}
				return n == 1;
			}

			public StackFrame GetStackFrame(string line) {
				Match match = frameWithFileInfoRegex.Match(line);
				if (match.Success) {
                    string methodName = match.Groups["methodName"].Value;
					string fileName = match.Groups["fileName"].Value;
					// The group matches digits only, so int.Parse throws only for a number too
					// large for an int.
					int lineNumber = int.Parse(match.Groups["lineNumber"].Value);

					return new StackFrame(methodName, fileName, lineNumber);
				}

				match = frameWithoutFileInfoRegex.Match(line);
				if (match.Success) {
					string methodName = match.Groups["methodName"].Value;

					return new StackFrame(methodName);
				}

				return null;
			}
		}

		/// <summary>
		/// Shadows System.IO.File inside VSUtils, so existence checks go through a delegate field
		/// that can be replaced.
		/// </summary>
		private class File
		{
			internal static Func<string, bool> Exists = (path) => global::System.IO.File.Exists(path);

			internal delegate TResult Func<in T, out TResult>(T arg);
		}

		/// <summary>
		/// Holds a parsed frame; the method-only constructor leaves FileName null and LineNumber 0.
		/// </summary>
		public class StackFrame {
			private readonly string methodName;
			private readonly string fileName;
			private readonly int lineNumber;

			public StackFrame(string methodName) : this(methodName, null, 0) {
			}

			public StackFrame(string methodName, string fileName, int lineNumber) {
				this.methodName = methodName;
				this.fileName = fileName;
				this.lineNumber = lineNumber;
			}

			public string MethodName {
				get { return methodName; }
			}

			public string FileName {
				get { return fileName; }
			}

			public int LineNumber {
				get { return lineNumber; }
			}
		}

		/// <summary>
		/// Builds a new parser for the given phrases each time; it is not cached, unlike Provider.
		/// </summary>
		public static StackFrameParser CreateProvider(string wordAt, string wordsInLine) {
			return new StackFrameParser(wordAt, wordsInLine);
		}

		public static StackFrameParser Provider {
			get {
				if (provider == null) {
					string wordAt = null;
					string wordsInLine = null;

					// try to find the localized values from core mscorlib.dll
					MethodInfo method = typeof(Environment).GetMethod("GetResourceString",
						BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] {
							typeof(string)
						}, null);

					if (method != null) {
						wordAt = (string) method.Invoke(null, new object[] {"Word_At"});
                        wordsInLine = (string) method.Invoke(null, new object[] {"StackTrace_InFileLineNumber"});
					}

					// fall back to default English values if failed to find localized ones (Mono
					// answers a missing resource with its name)
					if (wordAt == null || wordAt == "Word_At") {
                        wordAt = defaultWordAt;
					}
					if (wordsInLine == null || wordsInLine == "StackTrace_InFileLineNumber") {
                        wordsInLine = defaultWordsInLine;
					}

					provider = new StackFrameParser(wordAt, wordsInLine);
				}

				return provider;
			}
		}
	}
}
