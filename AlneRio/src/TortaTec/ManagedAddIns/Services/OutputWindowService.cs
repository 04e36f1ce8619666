using System;
using System.ComponentModel;
using EnvDTE;

namespace TortaTec.ManagedAddIns.Services {
    /// <summary>
    /// The add-in's pane of the Output window, made when it is first written to.
    /// </summary>
    public class OutputWindowService : Component {
        public const string PaneName = "Test";

        DTE dte;
        OutputWindowPane outputWindowPane;

        /// <summary>
        /// Raised after each line written.
        /// </summary>
        public event EventHandler OutputString;

        public override ISite Site {
            get { return base.Site; }
            set {
                base.Site = value;
                if (value != null) {
                    dte = (DTE)GetService(typeof(DTE));
                }
            }
        }

        Window OutputWindow {
            get { return dte.Windows.Item(Constants.vsWindowKindOutput); }
        }

        public OutputWindowPane OutputWindowPane {
            get {
                if (outputWindowPane == null) {
                    OutputWindowPanes panes = ((OutputWindow)OutputWindow.Object).OutputWindowPanes;
                    foreach (OutputWindowPane pane in panes) {
                        if (pane.Name == PaneName) {
                            outputWindowPane = pane;
                        }
                    }
                    if (outputWindowPane == null) {
                        outputWindowPane = panes.Add(PaneName);
                    }
                }
                return outputWindowPane;
            }
        }

        public void WriteLine(string text) {
            OutputWindowPane.OutputString(text + Environment.NewLine);
            if (OutputString != null) {
                OutputString(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A blank line; it is spacing, not output, so OutputString is not raised.
        /// </summary>
        public void OutputNewLine() {
            OutputWindowPane.OutputString(Environment.NewLine);
        }

        public void ShowIfHidden() {
            Window window = OutputWindow;
            if (!window.Visible) {
                window.Visible = true;
            }
            OutputWindowPane.Activate();
        }

        /// <summary>
        /// Shows the window with the add-in's pane; the active window keeps the focus.
        /// </summary>
        public void BringOutputWindowToFront() {
            OutputWindow.Visible = true;
            OutputWindowPane.Activate();
        }
    }
}
