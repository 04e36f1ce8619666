/*
 * NullWarningListener discards every warning, while TraceWarningListener sends each one to an
 * ITraceListener in the Error category.
 */
namespace AlneRio.Services {
	using AlneRio.Framework;
	using AlneRio.TestRunner.Framework;

	public class NullWarningListener : IWarningListener {
		public void WriteLine(string text) {
		}
	}

	public class TraceWarningListener : IWarningListener {
		public TraceWarningListener(ITraceListener traceListener) {
			this.traceListener = traceListener;
		}

		public void WriteLine(string text) {
			traceListener.WriteLine(text, Category.Error);
		}

		private ITraceListener traceListener;
	}
}
