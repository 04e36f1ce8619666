/*
 * Searches upward from an output directory for a test settings file, trying the names in
 * PossibleNames order within each directory.
 */
using System.IO;

namespace AlneRio.MSTestRunner {
	public class TestRunConfigurationUtilities {
		private static readonly string[] PossibleNames =
			new[] { "LocalTestRun.testrunconfig", "Local.testsettings" };

		public static string FindConfigurationFile(string outputDirectory, out string configWarning) {
			string search = outputDirectory;
			// GetDirectoryName yields null past the root, which ends the walk. From C:\a\b it
			// tries C:\a\b, then C:\a, then C:\. On success the warning is null; otherwise the
			// path is null and the warning is set.
			while (search != null) {
				foreach (string name in TestRunConfigurationUtilities.PossibleNames) {
					string path = Path.Combine(search, name);
					if (File.Exists(path)) {
						configWarning = null;
						return path;
					}
				}
				search = Path.GetDirectoryName(search);
			}
			configWarning = string.Format(
				"Warning: Could not find 'LocalTestRun.testrunconfig' or 'Local.testsettings'" +
				" under '{0}'.\r\nSolution relative deployment items will not be available.",
				outputDirectory);
			return null;
		}
	}
}
