/*
 * Writes each warning to the Output window through OutputWindowService, prefixed with "Warning: ".
 */
namespace AlneRio.Services {
	using TortaTec.ManagedAddIns.Services;

	public class TextWriterWarningListener : IWarningListener {
		public TextWriterWarningListener(OutputWindowService outputWindowService) {
			this.outputWindowService = outputWindowService;
		}

		public void WriteLine(string text) {
			outputWindowService.WriteLine("Warning: " + text);
		}

		private OutputWindowService outputWindowService;
	}
}
