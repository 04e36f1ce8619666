/*
 * Connects the host's Tools Options dialog to the registry-backed settings in
 * OptionPageProperties. OnAfterCreated creates the settings object and copies its values into the
 * check boxes, radio buttons and categories text box. OnOK writes the controls back, and each
 * property setter writes straight to the registry. GetProperties hands the host that same object,
 * so OnAfterCreated must run before GetProperties or OnOK is called. The three category
 * radio-button handlers enable the text box only while include or exclude is selected.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using DTE = EnvDTE.DTE;

namespace AlneRio.Options {
    [ComVisible(true)]
    [ProgId("AlneRioOptions")]
    [Guid("1E4372DD-C700-4edd-98A4-7BCEC2E42FB4")]
    public partial class OptionsPage : System.Windows.Forms.UserControl, IDTToolsOptionsPage {
        /// <summary>
        /// Set only in OnAfterCreated. Until then GetProperties returns null and OnOK would throw a
        /// NullReferenceException.
        /// </summary>
        private OptionPageProperties properties;

        public OptionsPage() {
            InitializeComponent();
        }

        public void GetProperties(ref object PropertiesObject) {
            PropertiesObject = properties;
        }

        public void OnAfterCreated(DTE dte) {
            // The object holds no cached values. Each property below is a separate registry read
            // against the current stored state.
            properties = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
            NewProcCheckBox.Checked = properties.CacheProcess;
            ActivateOutputWindowCheckBox.Checked = properties.ActivateOutputWindow;
            HideOutputCheckBox.Checked = properties.HideOutput;
            CategoriesTextBox.Text = properties.Categories;
            // AnyCPU32Bit reads as true when nothing is stored, so the 32-bit button is selected
            // on first use.
            if (properties.AnyCPU32Bit) {
                default32BitRadioButton.Checked = true;
            }
            else {
                default64BitRadioButton.Checked = true;
            }
            // Only the exact strings "include" and "exclude" enable the filter text box. A null
            // value (which OnOK stores for "all"), or any other string, falls to the default
            // branch.
            switch (properties.CategoriesFilter) {
                case "include":
                    includeCategoriesRadioButton.Checked = true;
                    CategoriesTextBox.Enabled = true;
                    break;
                case "exclude":
                    excludeCategoriesRadioButton.Checked = true;
                    CategoriesTextBox.Enabled = true;
                    break;
                default:
                    allCategoriesRadioButton.Checked = true;
                    CategoriesTextBox.Enabled = false;
                    break;
            }
        }

        public void OnCancel() {
        }

        public void OnHelp() {
        }

        /// <summary>
        /// Categories is saved whatever filter is chosen, so the text survives a switch to "all"
        /// and comes back when a filter is selected again.
        /// </summary>
        public void OnOK() {
            properties.CacheProcess = NewProcCheckBox.Checked;
            properties.ActivateOutputWindow = ActivateOutputWindowCheckBox.Checked;
            properties.HideOutput = HideOutputCheckBox.Checked;
            properties.Categories = CategoriesTextBox.Text;
            if (includeCategoriesRadioButton.Checked) {
                properties.CategoriesFilter = "include";
            }
            else if (excludeCategoriesRadioButton.Checked) {
                properties.CategoriesFilter = "exclude";
            }
            else if (allCategoriesRadioButton.Checked) {
                // A null string makes the setter delete the registry value. The next read then
                // returns null, and OnAfterCreated's switch selects "all".
                properties.CategoriesFilter = null;
            }
            if (default32BitRadioButton.Checked) {
                properties.AnyCPU32Bit = true;
            }
            else if (default64BitRadioButton.Checked) {
                properties.AnyCPU32Bit = false;
            }
        }

        /// <summary>
        /// Each handler reacts only to its own button becoming checked. The event raised as the
        /// other button is unchecked does nothing, so Enabled changes once per switch.
        /// </summary>
        private void allCategoriesRadioButton_CheckedChanged(object sender, EventArgs e) {
            if (allCategoriesRadioButton.Checked) {
                CategoriesTextBox.Enabled = false;
            }
        }

        private void excludeCategoriesRadioButton_CheckedChanged(object sender, EventArgs e) {
            if (excludeCategoriesRadioButton.Checked) {
                CategoriesTextBox.Enabled = true;
            }
        }

        private void includeCategoriesRadioButton_CheckedChanged(object sender, EventArgs e) {
            if (includeCategoriesRadioButton.Checked) {
                CategoriesTextBox.Enabled = true;
            }
        }
    }
}
