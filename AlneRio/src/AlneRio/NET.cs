using System.Diagnostics;
using TortaTec.ManagedAddIns;

namespace AlneRio {
    public class NET: ManagedAddIn {

        public NET() {
            // Only restores the default listener when the ShellTraceListener is present and has
            // displaced it; otherwise Trace.Listeners is left untouched, so no duplicate default
            // listener is added.
            if(isListenerActive("JetBrains.Application.ShellTraceListener")
                && !isListenerActive("System.Diagnostics.DefaultTraceListener")) {

                DefaultTraceListener tl = new DefaultTraceListener();
                // disable Debug.Assert() failure alerts:
                // (we are not a GUI app, a bit weird to have a GUI-alert pop up otherwise!)
                // (note that we can invoke .Assert(expr, msg) to pass in meaningful diagnostic info)
                // (see http://stackoverflow.com/questions/8236679/where-do-debug-assert-messages-go)
                tl.AssertUiEnabled = false;
                Trace.Listeners.Add(tl);
                // Written after the Add so the message reaches the restored listener as well.
                Trace.WriteLine("Reactivated DefaultTraceListener.");
            }
        }

        /// <summary>
        /// Compares exact runtime type names, so subclasses of a listener type do not count as
        /// matches.
        /// </summary>
        private static bool isListenerActive(string fullName) {
            foreach(TraceListener tl in Trace.Listeners) {
                if(tl.GetType().FullName == fullName) {
                    return true;
                }
            }
            return false;
        }
    }
}
