/*
 * Lets the user set or clear the application path stored in ReflectorApplication and shows the
 * path currently found. OnAfterCreated keeps the DTE object, opens the settings and fills the
 * read-only text box through findApplication. Register asks ReflectorService.Utilities for a path,
 * with the host main window as owner, saves it and then reconnects a specific add-in. Unregister
 * clears the setting. Both buttons write to the registry at once, so OK and Cancel have nothing to
 * commit or undo.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using AlneRio.Services.Reflector;
using DTE = EnvDTE.DTE;

namespace AlneRio.Options {
    [ComVisible(true)]
    [ProgId("AlneRio.Options.ReflectorOptionsPage")]
    [Guid("f0a79e11-7051-4828-83b6-c0f173ba7e5f")]
    public partial class ReflectorOptionsPage : System.Windows.Forms.UserControl, IDTToolsOptionsPage {
        /// <summary>
        /// Kept from OnAfterCreated for its MainWindow and AddIns; null until then.
        /// </summary>
        private DTE dte;
        private OptionPageProperties properties;

        public ReflectorOptionsPage() {
            InitializeComponent();
        }

        public void GetProperties(ref object PropertiesObject) {
            PropertiesObject = properties;
        }

        public void OnAfterCreated(DTE dte) {
            this.dte = dte;
            properties = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
            installDirectoryTextBox.Text = findApplication();
            ReflectorService.Utilities.FindReflectorProApplication();
        }

        public void OnCancel() {
        }

        public void OnHelp() {
        }

        public void OnOK() {
        }

        private void registerButton_Click(object sender, EventArgs e) {
            var reflectorApplication = ReflectorService.Utilities.DownloadOrLocateReflector(dte.MainWindow);
            // A null result means no path was given. Nothing is stored, nothing is reconnected and
            // the text box keeps its old value.
            if (reflectorApplication == null) {
                return;
            }
            properties.ReflectorApplication = reflectorApplication;
            // Reload the AlneRio add-in
            reloadAlneRioAddIn();
            installDirectoryTextBox.Text = reflectorApplication;
        }

        /// <summary>
        /// Walks dte.AddIns and, for the first add-in whose ProgID equals the string below, sets
        /// Connected to false and then true so the host unloads and reloads it. Any exception is
        /// traced and swallowed, so the click handler still updates the text box.
        /// </summary>
        private void reloadAlneRioAddIn() {
            try {
                string progID = "AlneRio.NET";
                Trace.WriteLine("Looking for: " + progID);
                foreach (AddIn addIn in dte.AddIns) {
                    Trace.WriteLine(addIn.ProgID);
                    if (addIn.ProgID == progID) {
                        Trace.WriteLine("Reloading: " + addIn.ProgID);
                        addIn.Connected = false;
                        addIn.Connected = true;
                        break;
                    }
                }
            }
            catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        private void unregisterButton_Click(object sender, EventArgs e) {
            // Assigning null deletes the registry value, so ReflectorApplication then reads as
            // null.
            properties.ReflectorApplication = null;
            installDirectoryTextBox.Text = null;
        }

        /// <summary>
        /// Tries FindOptionsReflectorApplication first and falls back to
        /// FindReflectorProApplication. It returns null when neither yields a path, which leaves
        /// the text box empty.
        /// </summary>
        private static string findApplication() {
            var application = ReflectorService.Utilities.FindOptionsReflectorApplication();
            if (application != null) {
                return application;
            }
            application = ReflectorService.Utilities.FindReflectorProApplication();
            if (application != null) {
                return application;
            }
            return null;
        }
    }
}
